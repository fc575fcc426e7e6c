/*
 * Builds and handles the admin and user forms that configure a time-tracking plugin, and keeps its
 * stored state in app settings in line with them. Configuration (client ID and secret) is always
 * written to global scope. Settings and the admin user go to the current scope when multitenancy
 * is on, and to global scope when it is off. Saving settings reschedules sync and starts a
 * background refresh of tag combinations. Removal paths delete per-user settings first, then the
 * configuration, sync reports, cached tag combinations and synced time entries. Each write opens
 * an updater, sets values, commits, then disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Harvest.Authentication;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using CyveTor.Server.Plugins.Harvest.DataAccess;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Reporting.Database;
using CyveTor.Server.Plugins.Harvest.Sync;
using CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using IE = Oblatix.CyveTor.Server.IE;

namespace CyveTor.Server.Plugins.Harvest.Settings;

public class SettingsService
{
    /// <summary>
    /// Used as a translation key for the titles of both forms.
    /// </summary>
    public static readonly string SourceName = "CyveTor/Harvest";

    /// <summary>
    /// Field ids shared by GetSettingsFormAsync, which builds the fields, and
    /// SaveSettingsFormAsync, which attaches the starting-tags validation error to
    /// SettingsStartingTagsFormId.
    /// </summary>
    public static readonly string SettingsCheckboxFormId = "showCompleted";
    public static readonly string SettingsCheckboxOptionFormId = "completedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsSynToHarvestId = "syncToHarvest";
    public static readonly string SettingsStartingTagsFormId = "startingTags";
    public static readonly string SettingsGroupTimeEntriesId = "groupTimeEntriesByDay";
    public static readonly string ConfigurationHelpLink =
        "https://docs.example/docs/server/administration/configuration/harvest";

    /// <summary>
    /// Used both to prefill the days field when nothing is stored and as the saved value when
    /// completed projects are shown but no day count was sent.
    /// </summary>
    private const int DefaultResolvedDays = 30;

    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserDatabase _userDatabase;
    private readonly IE _ie;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly WebHostConfiguration _configuration;
    private readonly TranslationCache _translationCache;
    private readonly ConnectionUrls _connectionUrls;
    private readonly ILogger<SettingsService> _logger;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly IUserAccessor _userAccessor;
    private readonly DataProvider _dataProvider;
    private readonly HarvestTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly StartingTagsValidator _startingTagsValidator;
    private readonly HarvestSyncReportDatabase _syncReportDatabase;
    private readonly SyncScheduler _syncScheduler;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly HarvestSyncedTimeEntriesDatabase _syncedTimeEntriesDatabase;

    public SettingsService(
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        IUserDatabase userDatabase,
        IE ie,
        IHttpContextAccessor httpContextAccessor,
        WebHostConfiguration configuration,
        TranslationCache translationCache,
        ConnectionUrls connectionUrls,
        ILogger<SettingsService> logger,
        AuthenticationSessionService authenticationSessionService,
        IUserAccessor userAccessor,
        DataProvider dataProvider,
        HarvestTagCombinationsUpdater tagCombinationsUpdater,
        LongRunningTaskRunner longRunningTaskRunner,
        StartingTagsValidator startingTagsValidator,
        HarvestSyncReportDatabase syncReportDatabase,
        SyncScheduler syncScheduler,
        TagCombinationsCache tagCombinationsCache,
        HarvestSyncedTimeEntriesDatabase syncedTimeEntriesDatabase)
    {
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
        _userDatabase = userDatabase;
        _ie = ie;
        _httpContextAccessor = httpContextAccessor;
        _configuration = configuration;
        _translationCache = translationCache;
        _connectionUrls = connectionUrls;
        _logger = logger;
        _authenticationSessionService = authenticationSessionService;
        _userAccessor = userAccessor;
        _dataProvider = dataProvider;
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _longRunningTaskRunner = longRunningTaskRunner;
        _startingTagsValidator = startingTagsValidator;
        _syncReportDatabase = syncReportDatabase;
        _syncScheduler = syncScheduler;
        _tagCombinationsCache = tagCombinationsCache;
        _syncedTimeEntriesDatabase = syncedTimeEntriesDatabase;
    }

    #region Admin

    /// <summary>
    /// Needs a live request because the listed redirect URIs come from the current request together
    /// with the web host configuration. Throws InvalidOperationException without one. The client ID
    /// and secret fields are prefilled from the stored configuration and stay empty when none
    /// exists. The title is made from two translations; a missing key yields null, which string
    /// concatenation treats as empty.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        if (_httpContextAccessor.HttpContext == null)
            throw new InvalidOperationException("HttpContext not set");

        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
        var config = _appSettings.GetSnapshot().GetHarvestConfiguration(_ie);

        return new ConnectionForm(
            translation.Mapper.GetValueOrDefault(SourceName) + " - " + translation.Mapper.GetValueOrDefault("configuration") + " ",
            ConfigurationHelpLink,
            new ConnectionField[]
            {
                new ConnectionInputField(
                    "clientId",
                    ConnectionInputField.TypeString,
                    translation.Mapper["harvest.clientId"],
                    value: config?.ClientId),
                new ConnectionInputField(
                    "clientSecret",
                    ConnectionInputField.TypeString,
                    translation.Mapper["harvest.clientSecret"],
                    value: config?.ClientSecret),
                new ConnectionLabelsField("redirectUris",
                    translation.Mapper["harvest.redirectUris"],
                    labels: _httpContextAccessor.HttpContext.Request.GetPossibleUrls(_configuration, _connectionUrls.RedirectUriEndpoint()),
                    helpText: translation.Mapper["harvest.redirectUrisHelp"])
            },
            new ConnectionAction[]
            {
                new (translation.Mapper["harvest.testConfiguration"], _connectionUrls.ApiAction("testconnection"), ConnectionActionType.Post),
                new (translation.Mapper["save"], _connectionUrls.ApiAction("configure"), ConnectionActionType.Post),
                new (translation.Mapper["cancel"], ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Navigate)
            },
            HarvestPlugin.IconName);
    }

    /// <summary>
    /// Compares the submitted client ID and secret with the stored ones. When a secret is already
    /// stored and either value differs, nothing is saved. Instead the returned action points at the
    /// edit-configuration endpoint and carries a confirmation message, taken from the translation
    /// or from a built-in fallback. Otherwise the configuration is saved. The admin is then sent to
    /// connect when no settings existed yet, or back to the connections list when they did.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
        var appSettingsSnapshot = _appSettings.GetSnapshot();
        var oldConfig = appSettingsSnapshot.GetHarvestConfiguration(_ie);
        var oldSettings = appSettingsSnapshot.GetHarvestSettings();
        if (oldConfig?.ClientSecret != null &&
            (!oldConfig.ClientSecret.Equals(configuration.ClientSecret) || !oldConfig.ClientId.Equals(configuration.ClientId)))
        {
            var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
            var message = translation.Mapper.GetValueOrDefault("harvest.saveConfigurationWarning")
                          ?? "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";

            return new ConnectionAction(
                "from save to edit",
                _connectionUrls.EditConfiguration(),
                ConnectionActionType.Post,
                message);
        }

        await SaveConfigurationAsync(configuration).ConfigureAwait(false);

        // No stored settings means the plugin has not been set up yet, so the admin is redirected
        // into the admin OAuth flow.
        if (oldSettings == null)
        {
            return new ConnectionAction(
                "from save",
                _connectionUrls.ApiAction("adminConnect"),
                ConnectionActionType.Redirect);
        }

        return new ConnectionAction(
            "from save",
            ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Navigate);
    }

    /// <summary>
    /// Returns a ConnectionForm only when a stored admin user has a refresh token. Otherwise it
    /// returns the OAuth action for an admin session, so the caller gets an object of either type.
    /// GetOAuthUriAction can throw when no client ID or secret is configured.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        HarvestSettings? settings;
        AdminUser? adminUser;
        var appSettings = _appSettings.GetSnapshot();
        settings = appSettings.GetHarvestSettings();
        adminUser = appSettings.GetHarvestAdminUser(_ie);
        try
        {
            // The admin user is read from the same snapshot as the settings, so the form shows one
            // consistent state.
            if (adminUser?.RefreshToken != null)
            {
                var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                return new ConnectionForm(
                    translation.Mapper[SourceName] + " - " +
                    translation.Mapper.GetValueOrDefault("settings"),
                    null,
                    new ConnectionField[]
                    {
                        new ConnectionLabelsField("adminUser",
                            translation.Mapper["harvest.authenticatedUser"],
                            null,
                            null,
                            new[] {adminUser.Username},
                            new (translation.Mapper["harvest.changeUser"], _connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Redirect),
                            translation.Mapper["harvest.authenticatedUserHelp"]),
                        new ConnectionRadio(
                            SettingsCheckboxFormId,
                            translation.Mapper["harvest.completedProjectsWithinDays"],
                            null,
                            null,
                            Options: new ConnectionOption[]
                            {
                                new ConnectionOption(translation.Mapper["yes"], true),
                                new ConnectionOption(translation.Mapper["no"], false)
                            },
                            @checked: settings?.ShowCompletedProjects ?? false),
                        new ConnectionInputField(
                            SettingsCheckboxOptionFormId,
                            ConnectionInputField.TypeNumber,
                            translation.Mapper["harvest.completedWithinDays"],
                            SettingsCheckboxFormId,
                            true,
                            value:
                            settings is {ResolvedWithinDays: not null}
                                ? settings.ResolvedWithinDays.ToString()
                                : DefaultResolvedDays.ToString()),

                        new ConnectionRadio(
                            SettingsAssignedFormId,
                            translation.Mapper["harvest.showProjects"],
                            null,
                            null,
                            Options: new ConnectionOption[]
                            {
                                new ConnectionOption(translation.Mapper["harvest.all"], false),
                                new ConnectionOption(translation.Mapper.GetValueOrDefault(
                                    _multitenancySettings.Enabled ? "harvest.assignedToMe" : "harvest.assignedToUser"), true)
                            },
                            @checked: settings?.AssignedOnly ?? true),
                        new ConnectionRadio(
                            SettingsSynToHarvestId,
                            translation.Mapper.GetValueOrDefault("harvest.syncTagsBackToHarvest"),
                            null,
                            null,
                            Options: new ConnectionOption[]
                            {
                                new ConnectionOption(translation.Mapper.GetValueOrDefault("yes"), true),
                                new ConnectionOption(translation.Mapper.GetValueOrDefault("no"), false)
                            },
                            @checked: settings?.SyncToHarvest ?? false),
                        new ConnectionRadio(
                            SettingsGroupTimeEntriesId,
                            translation.Mapper["harvest.groupTimeEntriesByDay"],
                            SettingsSynToHarvestId,
                            true,
                            new ConnectionOption[]
                            {
                                new ConnectionOption(translation.Mapper.GetValueOrDefault("yes"), true),
                                new ConnectionOption(translation.Mapper.GetValueOrDefault("no"), false)
                            },
                            settings?.GroupActivitiesByDay ?? true,
                            translation.Mapper["harvest.groupTimeEntriesByDayHelp"]),

                        new ConnectionInputField(
                            SettingsStartingTagsFormId,
                            ConnectionInputField.TypeString,
                            translation.Mapper["harvest.startingTags"],
                            value: settings?.StartingTags == null ? "Harvest" : string.Join(", ", settings.StartingTags)),
                    },
                    new ConnectionAction[]
                    {
                        new(translation.Mapper["save"], _connectionUrls.ApiAction("settings"), ConnectionActionType.Post),
                        new(translation.Mapper["cancel"], _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Navigate)
                    },
                    HarvestPlugin.IconName);
            }
        }
        catch (Exception e)
        {
            // Any failure while building the form is only logged. The method then falls through to
            // the OAuth action, as if no admin were connected.
            _logger.LogError(e, "Error checking Harvest admin user");
        }

        // Reached when there is no admin refresh token or when building the form failed.
        return GetOAuthUriAction(isAdminSession: true);
    }

    /// <summary>
    /// Validates the starting tags before anything is written. A failed check returns a form error
    /// on the starting-tags field, with the validator's error key translated. After a successful
    /// save it clears sync data when sync was turned off, schedules sync, and starts the
    /// tag-combination refresh in the background.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
        if (!_startingTagsValidator.Validate(HarvestPlugin.Id, form.StartingTags.SplitStringOrNull(), out var error))
        {
            return new ConnectionAction(
                "settings error",
                formErrors: new []{new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper[error!])});
        }

        var oldSettings = _appSettings.GetSnapshot().GetHarvestSettings();
        IGlobalAppSettingsUpdater updater;
        if (_multitenancySettings.Enabled)
        {
            updater = await _appSettings
                .GetUpdaterAsync()
                .ConfigureAwait(false);
        }
        else
        {
            updater = await _appSettings
                .GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);
        }

        using (updater)
        {
            // The days value is stored only when completed projects are shown. It is clamped to
            // 1..365: for example 500 becomes 365, 0 becomes 1, and a missing value becomes 30.
            // Grouping by day is forced to true whenever sync is off, so sync off with grouping
            // off is stored as grouping on.
            updater.SetHarvestSettings(new HarvestSettings(
                form.StartingTags.SplitString(),
                form.ShowCompleted,
                form.ShowCompleted
                    ? form.CompletedWithinDays.HasValue ? Math.Clamp(form.CompletedWithinDays.Value, 1, 365)
                    : DefaultResolvedDays
                    : null,
                form.Assigned,
                form.SyncToHarvest,
                !form.SyncToHarvest || form.GroupTimeEntriesByDay));
            // The sync start date changes only on a real toggle. On to off clears it, and off to
            // on sets it to today. When no settings were stored before, both comparisons see null
            // and the start date is left untouched.
            if (oldSettings?.SyncToHarvest == true && !form.SyncToHarvest)
                updater.SetHarvestSyncStartDate(null);
            else if (oldSettings?.SyncToHarvest == false && form.SyncToHarvest)
                updater.SetHarvestSyncStartDate(Clock.Today());

            await updater.CommitAsync().ConfigureAwait(false);
        }

        // Runs after the commit, using the same on-to-off test as the start date. Both per-tenant
        // sync stores are emptied.
        if (oldSettings?.SyncToHarvest == true && !form.SyncToHarvest)
        {
            // sync was switched from on to off
            await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
        }

        // Called on every successful save, whatever changed.
        _syncScheduler.Schedule();

        StartAndForget();

        return new ConnectionAction(
            "save settings",
            _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Navigate);
    }

    /// <summary>
    /// Deletes every linked user's data first and then saves the configuration as it stands; the
    /// admin is always redirected to connect again.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await SaveConfigurationAsync(configuration).ConfigureAwait(false);

        return new ConnectionAction(
            "from save",
            _connectionUrls.ApiAction("adminConnect"),
            ConnectionActionType.Redirect);
    }

    /// <summary>
    /// Always writes to global scope, even when multitenancy is on. Any previous configuration is
    /// replaced by the given one.
    /// </summary>
    private async Task SaveConfigurationAsync(Configuration configuration)
    {
        using var updater = await _appSettings
            .GetUpdaterForGlobalScopeAsync()
            .ConfigureAwait(false);

        updater.SetHarvestConfiguration(configuration, _ie);

        await updater.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Queues InitStoredTagCombinationForTenantAsync under the current user's id, with a task key
    /// and translation keys for the progress and error messages. The caller does not wait for it,
    /// so failures surface only through the runner.
    /// </summary>
    private void StartAndForget()
    {
        _longRunningTaskRunner.StartAndForget(
            _userAccessor.User.UserId,
            "Harvest/getProjects",
            "harvest.gettingProjects",
            "harvest.errorGettingProjects",
            null,
            ct => _tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync(ct)
        );
    }

    /// <summary>
    /// The scope must hold the "harvest:" prefix length of leading characters. The account id is
    /// whatever follows them, so "harvest:12345" gives "12345". Remove throws when the scope is
    /// shorter than the prefix. The access token is used only to fetch the user's email and id. The
    /// refresh token is stored with them.
    /// </summary>
    public async Task SaveAdminDataAsync(
        HarvestCredentials credentials, string scope)
    {
        string accountId = scope.Remove(0, "harvest:".Length);
        var user = await _dataProvider.GetUserDataAsync(credentials.AccessToken).ConfigureAwait(false);

        IGlobalAppSettingsUpdater updater;
        if (_multitenancySettings.Enabled)
        {
            updater = await _appSettings
                .GetUpdaterAsync()
                .ConfigureAwait(false);
        }
        else
        {
            updater = await _appSettings
                .GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);
        }

        using (updater)
        {
            updater.SetHarvestAdminUser(
                new AdminUser(
                    user.Email,
                    credentials.RefreshToken,
                    user.Id,
                    accountId),
                _ie);

            // Under multitenancy the admin is also stored as the linked user in the same scope, in
            // the same commit.
            if (_multitenancySettings.Enabled)
            {
                updater.SetHarvestUser(new HarvestUserDocument(user.Email, user.Id));
            }

            await updater.CommitAsync();
        }
    }

    #endregion

    #region User

    /// <summary>
    /// Wraps GetOAuthUri in a navigate action, so the same exceptions apply.
    /// </summary>
    public ConnectionAction GetOAuthUriAction(bool isAdminSession)
    {
        return new ConnectionAction("OAuthUri",
            GetOAuthUri(isAdminSession),
            ConnectionActionType.Navigate);
    }

    /// <summary>
    /// Needs a live request and a stored configuration with both a client ID and a secret.
    /// Otherwise it throws InvalidOperationException or ArgumentException. The session gets a copy
    /// of the configuration. A configured RedirectUri is kept; otherwise the redirect endpoint is
    /// turned into an absolute URL from the current request. The returned string comes from
    /// StartSession.
    /// </summary>
    public string GetOAuthUri(bool isAdminSession)
    {
        if (_httpContextAccessor.HttpContext == null)
            throw new InvalidOperationException("HttpContext not set");

        var config = _appSettings.GetSnapshot().GetHarvestConfiguration(_ie);
        if (config?.ClientId == null || config.ClientSecret == null)
        {
            throw new ArgumentException("Configuration for Harvest not set");
        }

        return _authenticationSessionService.StartSession(new AuthenticationSession(
            config with
            {
                RedirectUri = config.RedirectUri ?? _httpContextAccessor.HttpContext.Request
                    .GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())
            },
            isAdminSession,
            false));
    }

    /// <summary>
    /// Returns false and writes nothing when another user already holds the same account id; that
    /// check only applies without multitenancy. Otherwise it stores the email and id in the current
    /// scope and returns true.
    /// </summary>
    public async Task<bool> TryGetAndSaveUsersDataAsync(
        HarvestCredentials credentials)
    {
        var user = await _dataProvider.GetUserDataAsync(credentials.AccessToken).ConfigureAwait(false);

        if (await CheckIfHarvestUserAlreadyExistsAsync(user.Id).ConfigureAwait(false))
            return false;

        var updater = await _appSettings
            .GetUpdaterAsync()
            .ConfigureAwait(false);

        using (updater)
        {
            updater.SetHarvestUser(new HarvestUserDocument(user.Email, user.Id));

            await updater.CommitAsync();
            return true;
        }
    }

    /// <summary>
    /// With multitenancy on, it returns false at once. Otherwise it reads every user's own settings
    /// snapshot and compares the stored id with the given value. Any stops at the first match, so a
    /// match on the first user reads only one snapshot. Users with nothing stored give null, which
    /// never equals an int.
    /// </summary>
    private async Task<bool> CheckIfHarvestUserAlreadyExistsAsync(int accountId, CancellationToken cancellationToken = default)
    {
        if (_multitenancySettings.Enabled)
            return false;

        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var usersData = users.Select(user => _appSettings
            .GetSnapshot(SettingsScopes.User(user.UserId))
            .GetHarvestUser());
        return usersData.Any(userData => userData?.Id == accountId);
    }

    #endregion

    #region Removing data

    /// <summary>
    /// Order matters here. Per-user data is removed first, then the configuration, which also stops
    /// the sync scheduler, then sync reports, cached tag combinations and synced time entries. Tag
    /// combinations are keyed by the current user under multitenancy and by null otherwise. The
    /// result tells the client the plugin is disconnected.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await RemoveConfigurationAsync().ConfigureAwait(false);
        await _syncReportDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
        await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null).ConfigureAwait(false);
        await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
        return new ConnectionAction("remove all",
            type: ConnectionActionType.Disconnect,
            formErrors: null);
    }

    /// <summary>
    /// Removes the plugin data from the current scope only. Under multitenancy the user's tag
    /// combinations, sync reports and synced time entries are deleted too. Without multitenancy
    /// those shared stores are kept. The deletes run after the commit and before the updater is
    /// disposed.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        var updater = await _appSettings
            .GetUpdaterAsync()
            .ConfigureAwait(false);

        using (updater)
        {
            updater.DeleteHarvest();

            await updater.CommitAsync().ConfigureAwait(false);
            if (_multitenancySettings.Enabled)
            {
                await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_userAccessor.User.UserId).ConfigureAwait(false);
                await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
                await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            }

            return new ConnectionAction(
                "disconnected",
                type: ConnectionActionType.Disconnect,
                formErrors: null);
        }
    }

    /// <summary>
    /// Under multitenancy it targets the current user's scope explicitly; otherwise it targets
    /// global scope. The scheduler is stopped only after the delete has committed.
    /// </summary>
    private async Task RemoveConfigurationAsync()
    {
        IGlobalAppSettingsUpdater updater;
        if (_multitenancySettings.Enabled)
        {
            updater = await _appSettings
                .GetUpdaterAsync(SettingsScopes.User(_userAccessor.User.UserId))
                .ConfigureAwait(false);
        }
        else
        {
            updater = await _appSettings
                .GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);
        }

        using (updater)
        {
            updater.DeleteHarvest();

            await updater.CommitAsync().ConfigureAwait(false);
            await _syncScheduler.Stop().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Under multitenancy only the current user is processed; otherwise every user is. Users with
    /// no stored plugin user are skipped. Each remaining user gets a separate updater and commit,
    /// so a failure partway leaves earlier users already cleared.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        ServerUser[] allUsers;
        if (_multitenancySettings.Enabled)
        {
            allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(_userAccessor.User.UserId),
                cancellationToken);
        }
        else
        {
            allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        }

        foreach (var user in allUsers)
        {
            var harvestUserData = _appSettings
                .GetSnapshot(SettingsScopes.User(user.UserId))
                .GetHarvestUser();
            if (harvestUserData == null)
                continue;

            // The using declaration sits in the loop body, so each updater is disposed at the end
            // of its own iteration, not at the end of the method.
            using var updater = await _appSettings
                .GetUpdaterAsync(SettingsScopes.User(user.UserId))
                .ConfigureAwait(false);
            updater.DeleteHarvest();

            await updater.CommitAsync().ConfigureAwait(false);
        }
    }

    #endregion
}
