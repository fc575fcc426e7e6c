/*
 * Builds the plugin's admin configuration form and its settings form, saves what they post back,
 * and manages the OAuth connection and the removal of stored plugin data. Client credentials are
 * always written to global-scope app settings. Settings and the admin user are written through
 * GetUpdaterAsync when multitenancy is enabled and through the global-scope updater otherwise. A
 * settings form is built only once an admin user with a refresh token is stored; until then
 * callers get an action that starts OAuth. Changing stored credentials needs a second, confirmed
 * call to EditConfigurationFormAsync, which wipes per-user plugin data before saving.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.FreshBooks.Authentication;
using CyveTor.Server.Plugins.FreshBooks.DataAccess;
using CyveTor.Server.Plugins.FreshBooks.Reporting.Database;
using CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.Freshbooks.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public class SettingsService(
    GlobalAppSettings appSettings,
    TranslationCache translationCache,
    IHttpContextAccessor httpContextAccessor,
    IE ie,
    WebHostConfiguration configuration,
    ConnectionUrls connectionUrls,
    IMultitenancySettings multitenancySettings,
    DataProvider dataProvider,
    IUserDatabase userDatabase,
    AuthenticationSessionService authenticationSessionService,
    IUserAccessor userAccessor,
    ILogger<SettingsService> logger,
    FreshBooksTagCombinationsUpdater tagCombinationsUpdater,
    LongRunningTaskRunner longRunningTaskRunner,
    TagCombinationsCache tagCombinationsCache,
    FreshBooksSyncReportDatabase syncReportDatabase,
    SyncScheduler syncScheduler,
    StartingTagsValidator startingTagsValidator,
    FreshBooksSyncedTimeEntriesDatabase syncedTimeEntriesDatabase)
{
    /// <summary>
    /// Used as a translation key for the titles of both forms.
    /// </summary>
    public static readonly string SourceName = "CyveTor/FreshBooks";

    /// <summary>
    /// Field IDs of the settings form. SettingsCheckboxFormId also controls whether the days input
    /// is shown.
    /// </summary>
    public static readonly string SettingsCheckboxFormId = "showCompleted";

    public static readonly string SettingsCheckboxOptionFormId = "completedWithinDays";

    public static readonly string SettingsAssignedFormId = "assigned";

    public static readonly string SettingsSynToFreshBooksId = "syncToFreshBooks";

    public static readonly string SettingsStartingTagsFormId = "startingTags";

    public static readonly string SettingsBusinessListFormId = "selectedBusiness";

    public static readonly string SettingsShowClientId = "showClientInTag";

    public static readonly string ConfigurationHelpLink = "https://docs.timetracker.example/docs/server/administration/configuration/freshbooks";

    /// <summary>
    /// Used when completed projects are shown but no day count is stored or posted, both when
    /// prefilling the form and when saving.
    /// </summary>
    private const int DefaultResolvedDays = 30;


    /// <summary>
    /// Needs an HttpContext because the redirect URI labels are built from the current request. The
    /// ID and secret fields are prefilled from stored configuration and stay empty when none
    /// exists.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        if (httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var translation = await translationCache.GetTranslationAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
        var freshBooksConfiguration = appSettings.GetSnapshot().GetFreshBooksConfiguration(ie);

        var form = new ConnectionForm($"{translation.Mapper.GetValueOrDefault(SourceName)} - {translation.Mapper.GetValueOrDefault("configuration")} ",
            helpLink: ConfigurationHelpLink,
            fields:
            [
                new ConnectionInputField("clientId", ConnectionInputField.TypeString, translation.Mapper["freshBooks.clientId"], value: freshBooksConfiguration?.ClientId),
                new ConnectionInputField("clientSecret", ConnectionInputField.TypeString, translation.Mapper["freshBooks.clientSecret"], value: freshBooksConfiguration?.ClientSecret),
                new ConnectionLabelsField("redirectUris", translation.Mapper["freshBooks.redirectUris"],
                    labels: httpContextAccessor.HttpContext.Request.GetPossibleUrls(configuration, connectionUrls.RedirectUriEndpoint()),
                    helpText: translation.Mapper["freshBooks.redirectUrisHelp"])
            ],
            actions:
            [
                new ConnectionAction(
                    translation.Mapper["freshBooks.testConfiguration"],
                    connectionUrls.ApiAction("testconnection"),
                    ConnectionActionType.Post),
                new ConnectionAction(translation.Mapper["save"], connectionUrls.ApiAction("configure"), ConnectionActionType.Post),
                new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.ConnectionsConfiguration)
            ],
            FreshBooksPlugin.IconName);

        return form;
    }

    /// <summary>
    /// When a secret is already stored and either the ID or the secret differs, nothing is saved.
    /// Instead it returns a POST action to the edit endpoint carrying a warning, and the client
    /// must confirm it, which leads to EditConfigurationFormAsync. A first save, with no stored
    /// secret, goes straight through. Afterwards, missing settings send the caller to adminConnect
    /// to authenticate; otherwise it returns to the connections list.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken = default)
    {
        var settings = appSettings.GetSnapshot();
        var oldConfiguration = settings.GetFreshBooksConfiguration(ie);
        // Read before saving because it decides which action follows the save.
        var freshBooksSettings = settings.GetFreshBooksSettings();
        if (oldConfiguration?.ClientSecret != null)
        {
            if (!oldConfiguration.ClientSecret.Equals(configuration.ClientSecret) ||
                !oldConfiguration.ClientId.Equals(configuration.ClientId))
            {
                var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
                // An English fallback is used when the translation has no entry for this key.
                var warningMessage = translation.Mapper.GetValueOrDefault("freshBooks.saveConfigurationWarning") ??
                                     "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";

                return new ConnectionAction(
                    "from save to edit",
                    connectionUrls.EditConfiguration(),
                    ConnectionActionType.Post,
                    warningMessage);
            }
        }

        await SaveConfigurationSync(configuration, cancellationToken).ConfigureAwait(false);

        if (freshBooksSettings == null)
        {
            return new ConnectionAction(
                "from save",
                connectionUrls.ApiAction("adminConnect"),
                ConnectionActionType.Get);
        }

        return new ConnectionAction(
            "from save",
            ConnectionUrls.ConnectionsConfiguration);
    }

    /// <summary>
    /// Returns either a ConnectionForm or the OAuth ConnectionAction, hence object. The inner catch
    /// logs any failure while building the form, for example when fetching businesses, and falls
    /// back to starting admin OAuth. The outer catch only logs and rethrows, for example for a
    /// missing HttpContext or a failure while creating the OAuth URI.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (httpContextAccessor.HttpContext == null)
            {
                throw new InvalidOperationException("HttpContext not set");
            }

            var snapshot = appSettings.GetSnapshot();
            var freshBooksSettings = snapshot.GetFreshBooksSettings();
            var adminUser = snapshot.GetFreshBooksAdminUser(ie);

            try
            {
                // Without a stored refresh token no form is built, and control falls through to
                // the OAuth action.
                if (adminUser?.RefreshToken != null)
                {
                    // Materialized once because the list is used for the options, the count checks
                    // and the preselection.
                    var businesses = await GetAuthUserBusinesses(freshBooksSettings?.BusinessId, cancellationToken)
                        .ToArrayAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // Each option value carries Id and AccuntId, the same two values
                    // SaveSettingsFormAsync reads from form.SelectedBusiness.
                    var businessesOptions = businesses.Select(setting => new ConnectionOption(setting.Name, new
                    {
                        setting.Id,
                        setting.AccuntId,
                    })).ToArray();

                    // Null when no business is checked, for example with several businesses and no
                    // stored BusinessId.
                    var selectedBusiness = businesses.SingleOrDefault(x => x.IsChecked);

                    var translation = await translationCache.GetTranslationAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                    var form = new ConnectionForm($"{translation.Mapper[SourceName]} - {translation.Mapper.GetValueOrDefault("settings")}",
                        helpLink: null,
                        fields:
                        [
                            new ConnectionLabelsField("adminUser", translation.Mapper["freshBooks.authenticatedUser"],
                                labels: [adminUser.Username],
                                Action: new ConnectionAction(translation.Mapper["freshBooks.changeUser"], connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get),
                                helpText: translation.Mapper["freshBooks.authenticatedUserHelp"]),
                            new ConnectionRadio(SettingsBusinessListFormId, translation.Mapper["freshBooks.availableBusinesses"],
                                businesses.Length == 1 ? SettingsCheckboxFormId : null, businesses.Length == 1 ? "xxxx" : null,
                                businessesOptions,
                                @checked: selectedBusiness),
                            new ConnectionRadio(SettingsCheckboxFormId, translation.Mapper["freshBooks.completedProjectsWithinDays"], null, null,
                                Options:
                                [
                                    new ConnectionOption(translation.Mapper["yes"], true),
                                    new ConnectionOption(translation.Mapper["no"], false),
                                ],
                                @checked: freshBooksSettings?.ShowCompletedProjects ?? false),
                            new ConnectionInputField(SettingsCheckboxOptionFormId, ConnectionInputField.TypeNumber, translation.Mapper["freshBooks.completedWithinDays"],
                                IfField: SettingsCheckboxFormId, IfValue: true,
                                value: freshBooksSettings?.ResolvedWithinDays?.ToString() ?? DefaultResolvedDays.ToString()),
                            new ConnectionRadio(SettingsAssignedFormId, translation.Mapper["freshBooks.showProjects"], null, null,
                                Options:
                                [
                                    new ConnectionOption(translation.Mapper["freshBooks.all"], false),
                                    new ConnectionOption(translation.Mapper.GetValueOrDefault(multitenancySettings.Enabled ? "freshBooks.assignedToMe" : "freshBooks.assignedToUser"), true),
                                ],
                                @checked: freshBooksSettings?.AssignedOnly ?? true),
                            new ConnectionRadio(SettingsShowClientId, translation.Mapper["freshBooks.showClientInTag"], null, null,
                                Options:
                                [
                                    new ConnectionOption(translation.Mapper["yes"], true),
                                    new ConnectionOption(translation.Mapper["no"], false),
                                ],
                                @checked: freshBooksSettings?.ShowClientName ?? false),
                            new ConnectionRadio(SettingsSynToFreshBooksId, translation.Mapper.GetValueOrDefault("freshBooks.syncTagsBackToFreshBooks"), null, null,
                                Options:
                                [
                                    new ConnectionOption(translation.Mapper.GetValueOrDefault("yes"), true),
                                    new ConnectionOption(translation.Mapper.GetValueOrDefault("no"), false),
                                ],
                                @checked: freshBooksSettings?.SyncToFreshBooks ?? false),
                            new ConnectionInputField(SettingsStartingTagsFormId, ConnectionInputField.TypeString, translation.Mapper["freshBooks.startingTags"],
                                value: freshBooksSettings?.StartingTags == null ? "FreshBooks" : string.Join(", ", freshBooksSettings.StartingTags))
                        ],
                        actions:
                        [
                            new ConnectionAction(translation.Mapper["save"], connectionUrls.ApiAction("settings"), ConnectionActionType.Post),
                            new ConnectionAction(translation.Mapper["cancel"],
                                multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration)
                        ],
                        FreshBooksPlugin.IconName);
                    return form;
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error checking FreshBooks admin user");
            }

            // Reached when no refresh token is stored or when building the form failed. It starts
            // an admin OAuth session.
            return GetOAuthUriAction(true);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error getting settings form");
            throw;
        }
    }

    /// <summary>
    /// A single business is always marked checked, whatever ID is stored. With several businesses,
    /// only the one whose Id equals the stored ID is checked. With no stored ID each business is
    /// yielded exactly as CreateFromBusiness produced it.
    /// </summary>
    private async IAsyncEnumerable<SettingsBusiness> GetAuthUserBusinesses(int? selectedBusinessId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var businesses = await dataProvider.GetBusinessesAsync(cancellationToken).ConfigureAwait(false);
        if (businesses.Length == 1)
        {
            yield return SettingsBusiness.CreateFromBusiness(businesses[0]) with { IsChecked = true };
            yield break;
        }

        foreach (var business in businesses)
        {
            var setting = SettingsBusiness.CreateFromBusiness(business);
            if (selectedBusinessId != null)
            {
                yield return setting with { IsChecked = selectedBusinessId == setting.Id };
            }
            else
            {
                yield return setting;
            }
        }
    }

    /// <summary>
    /// Starting tags are validated first. On failure it returns an action carrying a field error on
    /// the tags input, with the error key translated, and saves nothing.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
        if (!startingTagsValidator.Validate(FreshBooksPlugin.Id, PluginStartingTagsHelper.SplitStringOrNull(form.StartingTags), out var error))
        {
            return new ConnectionAction("settings error", null, null, null, null,
                [
                    new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper[error])
                ]);
        }

        // Taken before the update so that turning sync on or off can be detected both inside and
        // after the commit.
        var oldSettings = appSettings.GetSnapshot().GetFreshBooksSettings();

        using (var updater = multitenancySettings.Enabled
                   ? await appSettings.GetUpdaterAsync().ConfigureAwait(false)
                   : await appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            updater.SetFreshBooksSettings(new FreshBooksSettings(
                PluginStartingTagsHelper.SplitString(form.StartingTags),
                form.ShowCompleted,
                form.ShowCompleted ? form.CompletedWithinDays is null ? DefaultResolvedDays : form.CompletedWithinDays > 365 ? 365 : form.CompletedWithinDays < 1 ? 1 : form.CompletedWithinDays : null,
                form.Assigned,
                form.ShowClientInTag,
                form.SyncToFreshBooks,
                form.SelectedBusiness.Id,
                form.SelectedBusiness.AccuntId
            ));

            // Turning sync off clears the sync start date. Turning it on from off, or from no
            // stored settings, sets the date to today. An unchanged flag leaves the date as it
            // was.
            if (oldSettings?.SyncToFreshBooks == true && form.SyncToFreshBooks == false)
            {
                updater.SetFreshBooksSyncStartDate(null);
            }
            else if (oldSettings is not { SyncToFreshBooks: true } && form.SyncToFreshBooks)
            {
                updater.SetFreshBooksSyncStartDate(Clock.Today());
            }

            await updater.CommitAsync().ConfigureAwait(false);
        }

        // Runs after the commit. When sync was turned off, it deletes the tenant's sync reports
        // and synced time entries, so no records from the disabled period remain.
        if (oldSettings?.SyncToFreshBooks == true && form.SyncToFreshBooks == false)
        {
            await syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
        }

        // Rescheduled on every save, whether or not any setting changed.
        syncScheduler.Schedule();

        // Not awaited: fetching projects and rebuilding tag combinations runs in the background
        // after the response is returned.
        StartAndForget();

        var redirectUrl = multitenancySettings.Enabled
            ? ConnectionUrls.MyConnections
            : ConnectionUrls.ConnectionsConfiguration;

        return new ConnectionAction(
            "save settings",
            redirectUrl);
    }

    /// <summary>
    /// Registers a background task under the current user, with translation keys for its progress
    /// and error messages. Its work is InitStoredTagCombinationForTenantAsync. It needs
    /// userAccessor.User to be set.
    /// </summary>
    private void StartAndForget()
    {
        longRunningTaskRunner.StartAndForget(
            userAccessor.User.UserId,
            "FreshBooks/getProjects",
            "freshBooks.gettingProjects",
            "freshBooks.errorGettingProjects",
            null,
            tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync);
    }

    /// <summary>
    /// Loads the remote user's profile with the access token and stores its email, ID and the
    /// refresh token, not the access token, as the admin user. In multitenant mode the same account
    /// is also stored as the plugin user of the current scope.
    /// </summary>
    public async Task SaveAdminDataAsync(Authentication.Models.FreshBooksCredentials credentials)
    {
        var user = await dataProvider.GetUserDataAsync(credentials.AccessToken).ConfigureAwait(false);

        using var updater = multitenancySettings.Enabled
            ? await appSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        updater.SetFreshBooksAdminUser(new AdminUser(user.Email, credentials.RefreshToken, user.Id), ie);
        if (multitenancySettings.Enabled)
        {
            updater.SetFreshBooksUser(new DataAccess.Models.FreshBooksUserDocument(user.Email, user.Id));
        }

        await updater.CommitAsync();
    }

    /// <summary>
    /// Always uses the global-scope updater, whether or not multitenancy is enabled.
    /// </summary>
    private async Task SaveConfigurationSync(Configuration configuration, CancellationToken cancellationToken = default)
    {
        using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetFreshBooksConfiguration(configuration, ie);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false and stores nothing when another local user is already linked to the same
    /// remote account; that check only applies without multitenancy. Otherwise it stores the
    /// account through GetUpdaterAsync and returns true.
    /// </summary>
    public async Task<bool> TryGetAndSaveUsersDataAsync(Authentication.Models.FreshBooksCredentials credentials)
    {
        var user = await dataProvider.GetUserDataAsync(credentials.AccessToken).ConfigureAwait(false);
        if (await CheckIfFreshBooksUserAlreadyExistsAsync(user.Id, CancellationToken.None).ConfigureAwait(false))
        {
            return false;
        }

        using var updater = await appSettings.GetUpdaterAsync().ConfigureAwait(false);

        updater.SetFreshBooksUser(new DataAccess.Models.FreshBooksUserDocument(user.Email, user.Id));
        await updater.CommitAsync();
        return true;
    }

    public ConnectionAction GetOAuthUriAction(bool isAdminSession)
    {
        return new ConnectionAction(
            "OAuthUri",
            GetOAuthUri(isAdminSession));
    }

    /// <summary>
    /// Needs an HttpContext and a stored client ID and secret, and throws otherwise. The redirect
    /// URI is the configured one, or the absolute URL of the redirect endpoint built from the
    /// current request. The `with` expression makes a new record, so the configuration held by the
    /// snapshot is not changed. The URI returned by StartSession is passed straight back.
    /// </summary>
    public string GetOAuthUri(bool isAdminSession)
    {
        if (httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var freshBooksConfiguration = appSettings.GetSnapshot().GetFreshBooksConfiguration(ie);
        if (freshBooksConfiguration?.ClientId == null || freshBooksConfiguration.ClientSecret == null)
        {
            throw new ArgumentException("Configuration for FreshBooks not set");
        }

        var uriResult = authenticationSessionService.StartSession(
            new Authentication.AuthenticationSession(
                freshBooksConfiguration with
                {
                    RedirectUri = freshBooksConfiguration.RedirectUri ??
                                  httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(connectionUrls.RedirectUriEndpoint())
                },
                isAdminSession,
                false));

        return uriResult;
    }

    /// <summary>
    /// User data is removed before the configuration, then the tenant's sync reports, synced entries
    /// and all tag combinations.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await RemoveConfigurationAsync().ConfigureAwait(false);

        await syncReportDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
        await syncedTimeEntriesDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
        await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(multitenancySettings.Enabled ? userAccessor.User.UserId : null).ConfigureAwait(false);

        return new ConnectionAction(
            "remove all",
            type: ConnectionActionType.Delete);
    }

    /// <summary>
    /// This is the confirmed path after SaveConfigurationFormAsync detects changed credentials. It
    /// removes users' plugin data first, then saves the new configuration, and sends the caller to
    /// adminConnect to authenticate against the new client.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken = default)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await SaveConfigurationSync(configuration, cancellationToken).ConfigureAwait(false);

        return new ConnectionAction(
            "from save",
            connectionUrls.ApiAction("adminConnect"),
            ConnectionActionType.Get);
    }

    /// <summary>
    /// Deletes the plugin entry from the scope used by GetUpdaterAsync. Only in multitenant mode
    /// does it also clear that user's tag combinations and the tenant's sync reports and synced
    /// entries; without multitenancy that data is kept.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        using var updater = await appSettings.GetUpdaterAsync().ConfigureAwait(false);
        updater.DeleteFreshBooks();
        await updater.CommitAsync().ConfigureAwait(false);

        if (multitenancySettings.Enabled)
        {
            await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(userAccessor.User.UserId).ConfigureAwait(false);
            await syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
        }

        return new ConnectionAction(
            "disconnected",
            type: ConnectionActionType.Delete);
    }

    /// <summary>
    /// Deletes the plugin entry from the current user's scope in multitenant mode, or from global
    /// scope otherwise. It then clears tag combinations for the same user, or with null, and stops
    /// the sync scheduler.
    /// </summary>
    private async Task RemoveConfigurationAsync()
    {
        using var updater = multitenancySettings.Enabled
            ? await appSettings
                .GetUpdaterAsync(SettingsScopes.User(userAccessor.User.UserId))
                .ConfigureAwait(false)
            : await appSettings
                .GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);

        updater.DeleteFreshBooks();

        await updater.CommitAsync().ConfigureAwait(false);

        await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(multitenancySettings.Enabled ? userAccessor.User.UserId : null).ConfigureAwait(false);

        await syncScheduler.Stop().ConfigureAwait(false);
    }

    /// <summary>
    /// In multitenant mode only the current user is examined; otherwise every user is. An updater
    /// is opened and committed only for users whose scope holds plugin user data.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        var users = multitenancySettings.Enabled
            ? await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userAccessor.User.UserId), cancellationToken)
            : await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        foreach (var user in users)
        {
            if (appSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetFreshBooksUser() != null)
            {
                using var updater = await appSettings
                    .GetUpdaterAsync(SettingsScopes.User(user.UserId));
                updater.DeleteFreshBooks();
                await updater.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Always returns false in multitenant mode. Otherwise it reads every user's scope and returns
    /// true if any stored plugin user has this ID. For example, if user A is linked to account 42,
    /// a later check for 42 by user B returns true.
    /// </summary>
    private async Task<bool> CheckIfFreshBooksUserAlreadyExistsAsync(int accountId, CancellationToken cancellationToken)
    {
        if (multitenancySettings.Enabled)
        {
            return false;
        }

        var allUsers = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var users = allUsers.Select(user => appSettings
            .GetSnapshot(SettingsScopes.User(user.UserId)).GetFreshBooksUser());

        return users.Any(userData => userData?.Id == accountId);
    }
}
