/*
 * Backs the Jira plugin's connection pages. It builds the configuration and settings forms from
 * translated labels and the current settings snapshot, and it saves submitted values through
 * settings updaters that are committed and then disposed. Configuration is always written to the
 * global scope. If a stored client secret exists and the client ID or secret changes, the save is
 * held back and a confirming action is returned instead. Settings saves check starting tags, clamp
 * the day range, track a sync start date, then reschedule sync and tag-combination jobs.
 * Multitenancy decides whether updaters target the current scope or the global scope, and which
 * users' data is purged.
 */
using System.Diagnostics.CodeAnalysis;
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Plugins.Jira.Settings;

public class SettingsService
{
    /// <summary>
    /// Also used as a translation key for the titles of both forms.
    /// </summary>
    public static readonly string SourceName = "CyveTor/Jira";
    /// <summary>
    /// Id of the show-resolved radio. The days input uses it as IfField, so the days field is shown
    /// only while this radio is true.
    /// </summary>
    public static readonly string SettingsCheckboxFormId = "showResolved";
    public static readonly string SettingsCheckboxOptionFormId = "resolvedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsSynToJiraId = "syncToJira";
    /// <summary>
    /// Id of the starting-tags input. Validation errors are also attached to this id, so the
    /// message appears next to that field.
    /// </summary>
    public static readonly string SettingsStartingTagsFormId = "startingTags";
    public static readonly string ConfigurationHelpLink = "https://docs.product.example/docs/server/administration/configuration/jira";
    /// <summary>
    /// Used when show-resolved is on but no day count is known. It fills the displayed form value
    /// and is also the value saved.
    /// </summary>
    private const int DefaultResoledDays = 30;
    
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ConnectionUrls _connectionUrls;
    private readonly IE _ie;
    private readonly TranslationCache _translationCache;
    private readonly WebHostConfiguration _configuration;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly DataProvider _dataProvider;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly ILogger<SettingsService> _logger;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly JiraTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly SyncScheduler _syncScheduler;
    private readonly JiraTagCombinationsScheduler _tagCombinationsScheduler;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly StartingTagsValidator _startingTagsValidator;
    private readonly JiraSyncReportDatabase _syncReportDatabase;

    /// <summary>
    /// All dependencies are injected and stored as given, with no null checks.
    /// </summary>
    public SettingsService(
        IHttpContextAccessor httpContextAccessor,
        GlobalAppSettings globalAppSettings,
        ConnectionUrls connectionUrls,
        IE ie,
        TranslationCache translationCache,
        WebHostConfiguration configuration,
        IMultitenancySettings multitenancySettings,
        DataProvider dataProvider,
        AuthenticationSessionService authenticationSessionService,
        ILogger<SettingsService> logger,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        TagCombinationsCache tagCombinationsCache,
        JiraTagCombinationsUpdater tagCombinationsUpdater,
        JiraSyncReportDatabase syncReportDatabase,
        SyncScheduler syncScheduler,
        JiraTagCombinationsScheduler tagCombinationsScheduler,
        LongRunningTaskRunner longRunningTaskRunner,
        StartingTagsValidator startingTagsValidator
    )
    {
        _httpContextAccessor = httpContextAccessor;
        _globalAppSettings = globalAppSettings;
        _connectionUrls = connectionUrls;
        _ie = ie;
        _translationCache = translationCache;
        _configuration = configuration;
        _multitenancySettings = multitenancySettings;
        _dataProvider = dataProvider;
        _authenticationSessionService = authenticationSessionService;
        _logger = logger;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _tagCombinationsCache = tagCombinationsCache;
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _syncReportDatabase = syncReportDatabase;
        _syncScheduler = syncScheduler;
        _tagCombinationsScheduler = tagCombinationsScheduler;
        _longRunningTaskRunner = longRunningTaskRunner;
        _startingTagsValidator = startingTagsValidator;
    }

    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        // The redirect URI labels below are built from the current request, so the form cannot be
        // made outside an HTTP request.
        if (_httpContextAccessor.HttpContext is null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
        // Null when Jira was never configured; the ?. accesses then leave the client ID and secret
        // fields empty.
        var globalSettings = _globalAppSettings.GetSnapshot().GetJiraConfiguration(_ie);

        // Title is the translated source name, " - ", the translated "configuration", and a
        // trailing space. Test and save post in the background; cancel redirects to the
        // connections list.
        return new ConnectionForm(translation.Mapper.GetValueOrDefault(SourceName) + " - " + translation.Mapper.GetValueOrDefault("configuration") + " ", ConfigurationHelpLink,
                new ConnectionField[]
                {
                    new ConnectionInputField(
                        Id: "clientId",
                        InputType: ConnectionInputField.TypeString,
                        Name: translation.Mapper["jira.clientId"],
                        value: globalSettings?.ClientId
                    ),
                    new ConnectionInputField(
                        Id: "clientSecret",
                        InputType: ConnectionInputField.TypeString,
                        Name: translation.Mapper["jira.clientSecret"],
                        value: globalSettings?.ClientSecret
                    ),
                    new ConnectionLabelsField(
                        Id: "redirectUris",
                        Name: translation.Mapper["jira.redirectUris"],
                        labels: _httpContextAccessor.HttpContext.Request.GetPossibleUrls(_configuration, _connectionUrls.RedirectUriEndpoint()),
                        helpText: translation.Mapper["jira.redirectUrisHelp"]
                    ),
                },
                new ConnectionAction[]
                {
                    new ConnectionAction(translation.Mapper["jira.testConfiguration"], _connectionUrls.ApiAction("testconnection"), ConnectionActionType.Background),
                    new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("configure"), ConnectionActionType.Background),
                    new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect),
                }, JiraPlugin.IconName
        );
    }
    
    /// <summary>
    /// Returns the next UI step, which may be a confirmation request instead of a save.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken = default)
    {
        var scope = _globalAppSettings.GetSnapshot();
        var globalSettings = scope.GetJiraConfiguration(_ie);
        var globalJiraSettings = scope.GetJiraSettings();

        // A confirmation is needed only when a secret is already stored. Example: stored secret
        // "a", submitted "b" returns the warning and writes nothing. On a first setup the secret
        // is null, so the save goes ahead at once. With ID and secret both unchanged it also saves
        // directly.
        if (globalSettings?.ClientSecret is not null && (globalSettings.ClientSecret != configuration.ClientSecret || (globalSettings.ClientId != configuration.ClientId)))
        {
            // Falls back to built-in English text when the translation key is missing.
            var message = (await _translationCache.GetTranslationAsync().ConfigureAwait(false)).Mapper
                .GetValueOrDefault("jira.saveConfigurationWarning") ?? "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";
                
            // Nothing is persisted in this branch; the message is carried on the action returned
            // to the caller.
            return new ConnectionAction("from save to edit", _connectionUrls.EditConfiguration(), ConnectionActionType.Background,
                message
            );
        }
        
        await SaveConfigurationSync(configuration, cancellationToken).ConfigureAwait(false);

        // globalJiraSettings was read before the save. Null means no Jira settings exist yet, so
        // the admin is sent to the admin-connect flow. Otherwise the user goes back to the
        // connections list.
        if (globalJiraSettings == null)
        {
            return new ConnectionAction("from save", _connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Navigate);
        }
        
        return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect);
    }

    /// <summary>
    /// Loads the Jira profile for the access token and cloud id, then stores it as the admin
    /// together with the refresh token.
    /// </summary>
    public async Task SaveAdminDataAsync(JiraCredentials credentials)
    {
        var user = await _dataProvider.GeUserDataAsync(credentials.AccessToken, credentials.CloudId, CancellationToken.None).ConfigureAwait(false);
        // With multitenancy the updater works on the default scope; without it, on the global
        // scope.
        var updater = _multitenancySettings.Enabled 
            ? await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false) 
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        using (updater)
        {
            updater.SetJiraAdminUser(new AdminUser(user.EmailAddress, credentials.RefreshToken, credentials.CloudId, user.AccountId), _ie);
            // Under multitenancy the admin is also stored as the Jira user, so the tenant's admin
            // account doubles as its user link.
            if (_multitenancySettings.Enabled)
            {
                updater.SetJiraUser(new JiraUserDocument(user.DisplayName, user.EmailAddress, user.AccountId, credentials.RefreshToken), _ie);
            }
                
            await updater.CommitAsync();
        }
    }

    /// <summary>
    /// Returns either a ConnectionForm or, when no admin refresh token exists or building the form
    /// fails, the OAuth action for an admin session.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        var scope = _globalAppSettings.GetSnapshot();
        var settings = scope.GetJiraSettings();
        var adminUser = scope.GetJiraAdminUser(_ie);

        try
        {
            // A stored refresh token means an admin has authenticated; only then is the settings
            // form offered.
            if (adminUser?.RefreshToken != null)
            {
                var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
                
                ConnectionField authenticatedUser = new ConnectionLabelsField(
                    Id: "adminUser",
                    Name: translation.Mapper["jira.authenticatedUser"],
                    labels: new[] { adminUser.Username },
                    Action:
                        new ConnectionAction(translation.Mapper["jira.changeUser"], _connectionUrls.ApiAction("adminConnect"),
                                             ConnectionActionType.Navigate),
                    helpText: translation.Mapper["jira.authenticatedUserHelp"]
                );

                // With no saved settings the radio defaults to "no".
                ConnectionField resolved = new ConnectionRadio(
                    Id: SettingsCheckboxFormId,
                    Name: translation.Mapper["jira.issuesResolvedWithinDays"],
                    IfField: null,
                    IfValue: null,
                    Options: new[]
                    {
                        new ConnectionOption(translation.Mapper["yes"], Value: true),
                        new ConnectionOption(translation.Mapper["no"], Value: false),
                    },
                    @checked: settings?.ShowResolved ?? false
                );
                    
                // Shows the saved day count if there is one, otherwise 30, e.g. settings null →
                // "30".
                ConnectionField resolvedWithinDays = new ConnectionInputField(
                    Id: SettingsCheckboxOptionFormId,
                    InputType: ConnectionInputField.TypeNumber,
                    Name: translation.Mapper["jira.resolvedWithinDays"],
                    IfField: SettingsCheckboxFormId,
                    IfValue: true,
                    value: settings is not null && settings.ResolvedWithinDays.HasValue
                        ? settings.ResolvedWithinDays.ToString()
                        : DefaultResoledDays.ToString()
                );

                // Defaults to assigned-only when nothing is saved. The option label changes with
                // multitenancy ("to me" vs "to user").
                ConnectionField assignedOnly = new ConnectionRadio(
                    Id: SettingsAssignedFormId,
                    Name: translation.Mapper["jira.showIssues"],
                    IfField: null,
                    IfValue: null,
                    Options: new[]
                    {
                        new ConnectionOption(translation.Mapper["jira.all"], Value: false),
                        new ConnectionOption(translation.Mapper.GetValueOrDefault(_multitenancySettings.Enabled ? "jira.assignedToMe" : "jira.assignedToUser"), Value: true), 
                    },
                    @checked: settings?.AssignedOnly ?? true
                );

                ConnectionField syncToJira = new ConnectionRadio(
                    Id: SettingsSynToJiraId,
                    Name: translation.Mapper.GetValueOrDefault("jira.syncTagsBackToJira"),
                    IfField: null,
                    IfValue: null,
                    Options: new[]
                    {
                        new ConnectionOption(translation.Mapper.GetValueOrDefault("yes"), Value: true),
                        new ConnectionOption(translation.Mapper.GetValueOrDefault("no"), Value: false),
                    },
                    @checked: settings?.SyncToJira ?? false
                );

                // The settings form has no help link, unlike the configuration form.
                return new ConnectionForm(translation.Mapper.GetValueOrDefault(SourceName) + " - " + translation.Mapper.GetValueOrDefault("settings") + " ", 
                        null,
                        new ConnectionField[]
                        {
                            authenticatedUser,
                            resolved,
                            resolvedWithinDays,
                            assignedOnly,
                            syncToJira,
                            new ConnectionInputField(
                                Id: SettingsStartingTagsFormId,
                                InputType: ConnectionInputField.TypeString,
                                Name: translation.Mapper["jira.startingTags"],
                                value: settings == null
                                    ? "Jira"
                                    : settings.StartingTags == null
                                        ? null
                                        : string.Join(", ", settings.StartingTags),
                                Description: null
                            ),
                        },
                        new ConnectionAction[]
                        {
                            new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("settings"), ConnectionActionType.Background),
                            new ConnectionAction(translation.Mapper["cancel"], _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration, 
                                ConnectionActionType.Redirect),
                        }, JiraPlugin.IconName
                    );
            }
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so the caller gets the OAuth action instead of a
            // failure.
            _logger.LogError(e, "Error checking Jira admin user");
        }

        // This call is outside the try block, so missing HttpContext or missing client credentials
        // throw to the caller.
        return GetOAuthUriAction(true);
    }

    /// <summary>
    /// Order: validate, write settings and sync start date in one commit, delete sync reports if
    /// sync was turned off, then reschedule jobs and start the background tag update.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        // On invalid tags the error is tied to the starting-tags field, and nothing is saved or
        // scheduled.
        if (!ValidateStartingTags(form.StartingTags, out var errorTranslationKey))
        {
            return new ConnectionAction(
                "settings error",
                null,
                null,
                null,
                null,
                new[] { new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper[errorTranslationKey]) }
            );
        }
        
        // Old settings are read before the update so the sync transitions below can compare old
        // and new values.
        var oldSettings = _globalAppSettings.GetSnapshot().GetJiraSettings();
        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        
        using (updater)
        {
            // Keeps tags null when they were never set and the form is empty, so an untouched
            // field does not become an explicit value. In every other case the input is split.
            var startingTags = oldSettings is { StartingTags: null } && form.StartingTags.IsNullOrEmpty()
                ? null
                : PluginStartingTagsHelper.SplitStringOrNull(form.StartingTags);

            updater.SetJiraSettings(new JiraSettings(
                    startingTags,
                    form.ShowResolved,
                    form.ShowResolved ? form.ResolvedWithinDays is null ? DefaultResoledDays : form.ResolvedWithinDays <= 365 ? form.ResolvedWithinDays < 1 ? 1 : form.ResolvedWithinDays : 365 : null,
                    form.Assigned,
                    form.SyncToJira
                )
            );

            // Sync on→off clears the start date. Anything not on (including no settings) → on sets
            // it to today. On→on and off→off leave it as it was.
            if (oldSettings?.SyncToJira == true && !form.SyncToJira)
            {
                updater.SetJiraSyncStartDate(null);
            }
            else if (oldSettings is not { SyncToJira: true })
            {
                if (form.SyncToJira)
                {
                    updater.SetJiraSyncStartDate(Clock.Today.Invoke());
                }
            }

            await updater.CommitAsync().ConfigureAwait(false);
        }

        // Reports are deleted only after the commit succeeds, and only when sync was switched off.
        if (oldSettings?.SyncToJira == true && !form.SyncToJira) 
        {
            await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
        }

        // Both schedulers and the background update run on every successful save, whether or not
        // anything changed.
        _syncScheduler.Schedule();
        _tagCombinationsScheduler.Schedule();
        StartAndForget();
        
        return new ConnectionAction("save settings", _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect);
    }

    /// <summary>
    /// NotNullWhen(false) tells callers the key is set whenever the method returns false, which
    /// lets SaveSettingsFormAsync use it as a translation key.
    /// </summary>
    private bool ValidateStartingTags(string? startingTags, [NotNullWhen(false)] out string? errorTranslationKey)
    {
        errorTranslationKey = null;
        var settings = _globalAppSettings.GetSnapshot().GetJiraSettings();
        var splitStartingTags = PluginStartingTagsHelper.SplitStringOrNull(startingTags);
        // An empty input is accepted without the validator only when settings exist with null
        // tags. With no settings at all, the pattern fails and the validator still decides.
        if (settings is { StartingTags: null } && splitStartingTags is null)
        {
            return true;
        }
        if (_startingTagsValidator.Validate(JiraPlugin.Id, splitStartingTags, out var errorKey))
        {
            return true;
        }
        errorTranslationKey = errorKey;
        
        return false;
    }

    /// <summary>
    /// Hands the tag-combination rebuild to the runner under the current user's id, with
    /// translation keys for its progress and error messages. The method returns without awaiting
    /// the work.
    /// </summary>
    private void StartAndForget()
    {
        _longRunningTaskRunner.StartAndForget(
            _userAccessor.User.UserId,
            "Jira/getIssues",
            "jira.gettingIssues",
            "jira.errorGettingIssues",
            null,
            ct => _tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync(ct)
        );
    }

    /// <summary>
    /// Returns false without saving when the Jira account is already linked to another user; that
    /// check runs only outside multitenancy.
    /// </summary>
    public async Task<bool> TryGetAndSaveUsersDataAsync(JiraCredentials credentials)
    {
        // No cloud id is passed here, unlike the admin path.
        var user = await _dataProvider.GeUserDataAsync(credentials.AccessToken, null, CancellationToken.None).ConfigureAwait(false);
        if (await CheckIfJiraUserAlreadyExistsAsync(user.AccountId, CancellationToken.None).ConfigureAwait(false))
        {
            return false;
        }

        // The default-scope updater stores the Jira user for the current scope.
        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        using (updater)
        {
            updater.SetJiraUser(new JiraUserDocument(user.DisplayName, user.EmailAddress, user.AccountId, credentials.RefreshToken), _ie);
            await updater.CommitAsync();

            return true;
        }
    }

    public ConnectionAction GetOAuthUriAction(bool isAdminSession)
    {
        return new ConnectionAction("OAuthUri", GetOAuthUri(isAdminSession));
    }

    /// <summary>
    /// Requires a current request and both client ID and client secret; otherwise it throws.
    /// </summary>
    public string GetOAuthUri(bool isAdminSession)
    {
        if (_httpContextAccessor.HttpContext is null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var globalSettings = _globalAppSettings.GetSnapshot().GetJiraConfiguration(_ie);
        if (globalSettings?.ClientId is null || globalSettings.ClientSecret is null)
        {
            throw new ArgumentException("Configuration for Jira not set");
        }

        // The with expression builds a new configuration record whose redirect URI is the stored
        // one or, if absent, the absolute URL of the redirect endpoint on this request.
        // StartSession returns the URI the user is sent to.
        return _authenticationSessionService.StartSession(
            new AuthenticationSession(
                globalSettings with { RedirectUri = globalSettings.RedirectUri ?? _httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint()) },
                isAdminSession,
                IsTest: false
            )
        );
    }
    
    /// <summary>
    /// Removes user links first, then configuration (which also clears tag combinations and stops
    /// sync), then sync reports; the client is told to remove the connection.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await RemoveConfigurationAsync().ConfigureAwait(false);
        await _syncReportDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
        
        return new ConnectionAction("remove all",  null, ConnectionActionType.Remove);
    }
    
    /// <summary>
    /// Runs after a client ID or secret change is confirmed. It drops all linked users' Jira data
    /// before saving, then sends the admin through the connect flow again.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken = default)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await SaveConfigurationSync(configuration, cancellationToken).ConfigureAwait(false);
        
        return new ConnectionAction("from save", _connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Navigate);
    }

    /// <summary>
    /// Deletes Jira data in the default scope. Under multitenancy it also clears this user's tag
    /// combinations and the tenant's sync reports after the commit.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        using (updater)
        {
            updater.DeleteJira();
            await updater.CommitAsync().ConfigureAwait(false);
            
            if (_multitenancySettings.Enabled)
            {
                await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_userAccessor.User.UserId).ConfigureAwait(false);
                await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            }

            return new ConnectionAction("disconnected", null, ConnectionActionType.Remove);
        }
    }
    
    /// <summary>
    /// Always false under multitenancy. Otherwise it reads every user's settings snapshot, so the
    /// cost grows with the number of users.
    /// </summary>
    private async Task<bool> CheckIfJiraUserAlreadyExistsAsync(string accountId, CancellationToken cancellationToken)
    {
        if (_multitenancySettings.Enabled) 
            return false;
        
        // Select is lazy, so Any below stops reading snapshots at the first matching account id.
        var userDatas = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Select(u =>
            _globalAppSettings.GetSnapshot(SettingsScopes.User(u.UserId)).GetJiraUser(_ie));

        return userDatas.Any(userData => userData?.AccountId == accountId);
    }
    
    /// <summary>
    /// Writes the OAuth client configuration to the global scope, whatever the multitenancy
    /// setting.
    /// </summary>
    private async Task SaveConfigurationSync(Configuration configuration, CancellationToken cancellationToken = default)
    {
        var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        using (updater)
        {
            updater.SetJiraConfiguration(configuration, _ie);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        // Under multitenancy only the user matching the current id is queried; otherwise every
        // user is.
        var allUsers = _multitenancySettings.Enabled
            ? await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(_userAccessor.User.UserId), cancellationToken)
            : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        // Only users with a stored Jira user are touched. Each gets its own updater and commit, so
        // a failure partway leaves earlier deletions already committed.
        foreach (var user in allUsers.Where(user => _globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetJiraUser(_ie) != null))
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId));
            updater.DeleteJira();
            await updater.CommitAsync().ConfigureAwait(false);
        }
    }

    private async Task RemoveConfigurationAsync()
    {
        
        // Under multitenancy configuration is removed from the current user's scope; otherwise
        // from the global scope.
        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(_userAccessor.User.UserId)).ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        using (updater)
        {
            updater.DeleteJira();
            await updater.CommitAsync().ConfigureAwait(false);

            // Tag combinations are cleared for the current user under multitenancy, or with a null
            // id otherwise. Sync scheduling then stops.
            await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null).ConfigureAwait(false); 
            await _syncScheduler.Stop().ConfigureAwait(false);
        }
    }
}
