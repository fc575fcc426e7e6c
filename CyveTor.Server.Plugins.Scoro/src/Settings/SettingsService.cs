/*
 * Builds the Scoro connection forms (admin configuration, per-user credentials, plugin settings)
 * and applies what is submitted to them through scoped settings updaters. Reads go through a
 * settings snapshot. Writes open an updater, set values, commit, and dispose it. The scope is the
 * current one when multitenancy is enabled and the global scope otherwise, except for user
 * credentials, which always use the current scope. Saving or removing settings also clears the
 * sync report and synced time entry stores, reschedules or stops syncing, and refreshes tag
 * combinations in a background task.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Scoro.DataAccess;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Reporting.Database;
using CyveTor.Server.Plugins.Scoro.Sync;
using CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CyveTor.Server.Plugins.Scoro.Settings;

public class SettingsService
{
    /// <summary>
    /// Form field ids used both when building the settings form and when mapping validation errors
    /// back to a field, so a renamed id must change in both places.
    /// </summary>
    public static readonly string SettingsSyncToScoroId = "syncToScoro";
    public static readonly string SettingsCheckboxFormId = "showResolved";
    public static readonly string SettingsCheckboxOptionFormId = "resolvedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsStartingTagsFormId = "startingTags";
    /// <summary>
    /// Used as a translation key for the form titles, not shown as literal text.
    /// </summary>
    public static readonly string SourceName = "CyveTor/Scoro";
    /// <summary>
    /// Passed as the help link of the configuration form.
    /// </summary>
    public static readonly string ConfigurationHelpLink = "https://docs.vendor.example/docs/server/administration/configuration/scoro";

    /// <summary>
    /// Day count used when showing resolved tasks is enabled but no day count is stored or
    /// submitted.
    /// </summary>
    private const int DefaultResoledDays = 30;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly IE _ie;
    private readonly ConnectionUrls _connectionUrls;
    private readonly DataProvider _dataProvider;
    private readonly SyncScheduler _syncScheduler;
    private readonly IUserDatabase _userDatabase;
    private readonly ScoroSyncReportDatabase _syncReportDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ILogger<SettingsService> _logger;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly IUserAccessor _userAccessor;
    private readonly ScoroTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly StartingTagsValidator _startingTagsValidator;
    private readonly ScoroSyncedTimeEntriesDatabase _syncedTimeEntriesDatabase;

    public SettingsService(GlobalAppSettings globalAppSettings, TranslationCache translationCache,
        IE ie, ConnectionUrls connectionUrls, DataProvider dataProvider, SyncScheduler syncScheduler,
        IUserDatabase userDatabase, ScoroSyncReportDatabase syncReportDatabase,
        IMultitenancySettings multitenancySettings, ILogger<SettingsService> logger,
        LongRunningTaskRunner longRunningTaskRunner, IUserAccessor userAccessor,
        ScoroTagCombinationsUpdater tagCombinationsUpdater, TagCombinationsCache tagCombinationsCache,
        StartingTagsValidator startingTagsValidator, ScoroSyncedTimeEntriesDatabase syncedTimeEntriesDatabase)
    {
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
        _ie = ie;
        _connectionUrls = connectionUrls;
        _dataProvider = dataProvider;
        _syncScheduler = syncScheduler;
        _userDatabase = userDatabase;
        _syncReportDatabase = syncReportDatabase;
        _multitenancySettings = multitenancySettings;
        _logger = logger;
        _longRunningTaskRunner = longRunningTaskRunner;
        _userAccessor = userAccessor;
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _tagCombinationsCache = tagCombinationsCache;
        _startingTagsValidator = startingTagsValidator;
        _syncedTimeEntriesDatabase = syncedTimeEntriesDatabase;
    }

    /// <summary>
    /// Builds the admin configuration form with API key, company account id and subdomain,
    /// prefilled from the stored configuration, or empty when none exists. The title keys use
    /// GetValueOrDefault, while field labels use the indexer, so those label keys must exist in the
    /// translation. Test and save post to plugin API actions; cancel goes back to the connections
    /// configuration page.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        var translation = await _translationCache.GetTranslationAsync(false).ConfigureAwait(false);

        var configuration = _globalAppSettings.GetSnapshot().GetScoroConfiguration(_ie);

        return new ConnectionForm($"{translation.Mapper.GetValueOrDefault(SourceName)} - " +
                                  $"{translation.Mapper.GetValueOrDefault("configuration")} ",
            ConfigurationHelpLink, new ConnectionField[]
            {
                new ConnectionInputField("apiKey", ConnectionInputField.TypeString,
                    translation.Mapper["scoro.apiKey"], value: configuration?.ApiKey),
                new ConnectionInputField("CompanyAccountId", ConnectionInputField.TypeString,
                    translation.Mapper["scoro.companyAccountId"], value: configuration?.CompanyAccountId),
                new ConnectionInputField("SubDomain", ConnectionInputField.TypeString,
                    translation.Mapper["scoro.companyBaseUrlSubdomain"], value: configuration?.SubDomain),
            },
            new[]
            {
                new ConnectionAction(translation.Mapper["scoro.testConfiguration"],
                    _connectionUrls.ApiAction("testconnection"), ConnectionActionType.Post),
                new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("configure"),
                    ConnectionActionType.Post),
                new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.ConnectionsConfiguration,
                    ConnectionActionType.Get)
            }, ScoroPlugin.IconName);
    }

    /// <summary>
    /// Builds the per-user credential form. The stored token is never sent to the client: when a
    /// token exists, the password field holds a fixed mask string, and SaveUserSettingsFormAsync
    /// compares against that same mask to tell "unchanged" from a newly typed password.
    /// </summary>
    public async Task<ConnectionForm> GetUserSettingsFormAsync(CancellationToken cancellationToken)
    {
        var userData = _globalAppSettings.GetSnapshot().GetScoroUserData(_ie);

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        return new ConnectionForm(translation.Mapper["scoro.settings"],
            null, new ConnectionField[]
            {
                new ConnectionInputField("username", ConnectionInputField.TypeString,
                    translation.Mapper["scoro.username"],
                    value: userData?.Username),
                new ConnectionInputField("password", ConnectionInputField.TypePassword,
                    translation.Mapper["password"],
                    value: userData?.UserToken is null ? null : "xxxxxxxxxxx")
            },
            new[]
            {
                new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("userSettings"),
                    ConnectionActionType.Post),
                new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.MyConnections, ConnectionActionType.Get)
            }, ScoroPlugin.IconName);
    }

    /// <summary>
    /// Returns either a ConnectionForm or a ConnectionAction, hence the object return type. Without
    /// a stored API key, the caller is redirected to the connections configuration page instead of
    /// getting the form. Any exception while building the form is logged and produces the same
    /// redirect.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        var setting = snapshot.GetScoroSettings();
        var configuration = snapshot.GetScoroConfiguration(_ie);

        try
        {
            // Settings cannot be edited before the admin configuration has an API key.
            if (configuration?.ApiKey is not null)
            {
                var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
                // Defaults when nothing is stored: resolved tasks hidden, 30 days, assigned tasks
                // only, sync off, no starting tags.
                return new ConnectionForm($"{translation.Mapper.GetValueOrDefault(SourceName)} - " +
                                          $"{translation.Mapper.GetValueOrDefault("settings")} ",
                    null, new ConnectionField[]
                    {
                        new ConnectionRadio(SettingsCheckboxFormId,
                            translation.Mapper["scoro.completedTasksWithinDays"], null, null,
                            Options: new[]
                            {
                                new ConnectionOption(translation.Mapper["yes"], true),
                                new ConnectionOption(translation.Mapper["no"], false)
                            }, @checked: setting?.ShowResolved ?? false),
                        new ConnectionInputField(SettingsCheckboxOptionFormId, ConnectionInputField.TypeNumber,
                            translation.Mapper["scoro.completedWithinDays"],
                            SettingsCheckboxFormId, true, (setting?.ResolvedWithinDays.HasValue ?? false) ?
                                setting.ResolvedWithinDays.ToString() : DefaultResoledDays.ToString()),
                        new ConnectionRadio(SettingsAssignedFormId,
                            translation.Mapper["scoro.showTasks"], null, null,
                            Options: new[]
                            {
                                new ConnectionOption(translation.Mapper["scoro.all"], false),
                                new ConnectionOption(translation.Mapper.GetValueOrDefault(_multitenancySettings.Enabled
                                    ? "scoro.assignedToMe" : "scoro.assignedToUser"), true)
                            }, @checked: setting?.AssignedOnly ?? true),
                        new ConnectionRadio(SettingsSyncToScoroId,translation.Mapper.GetValueOrDefault("scoro.syncToScoro"), null, null,
                            Options: new[]
                            {
                                new ConnectionOption(translation.Mapper.GetValueOrDefault("yes"), true),
                                new ConnectionOption(translation.Mapper.GetValueOrDefault("no"), false)
                            }, @checked: setting?.SyncToScoro ?? false),
                        new ConnectionInputField(SettingsStartingTagsFormId, ConnectionInputField.TypeString,
                            translation.Mapper["scoro.startingTags"], value: setting?.StartingTags == null ? null
                                : string.Join(", ", setting.StartingTags)),
                    },
                    new[]
                    {
                        new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("settings"),
                            ConnectionActionType.Post),
                        new ConnectionAction(translation.Mapper["cancel"], _multitenancySettings.Enabled
                                ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Get)
                    }, ScoroPlugin.IconName);
            }
            return new ConnectionAction("null api key", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Get);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when getting settings");
        }

        return new ConnectionAction("null api key", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Get);
    }

    /// <summary>
    /// Saves the admin configuration. The settings are read before the commit so the redirect can
    /// tell whether this is first-time setup. With no settings yet, the caller is sent on to the
    /// next form: the user credential form under multitenancy, the settings form otherwise. The
    /// updater is disposed in finally even if SetScoroConfiguration or CommitAsync throws.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(ConfigurationForm form)
    {
        var setting = _globalAppSettings.GetSnapshot().GetScoroSettings();

        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync()
                .ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);

        try
        {
            updater.SetScoroConfiguration(Configuration.FromForm(form), _ie);
            await updater.CommitAsync().ConfigureAwait(false);

            if (setting is null)
            {
                return new ConnectionAction("from save", _multitenancySettings.Enabled
                        ? _connectionUrls.MyConnectionsForm("userSettings")
                        : _connectionUrls.ConnectionsConfigurationForm("settings"),
                    ConnectionActionType.Get);
            }

            return new ConnectionAction("from save"
                , ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Get);
        }
        finally
        {
            updater?.Dispose();
        }
    }

    /// <summary>
    /// Saves a user's Scoro credentials after authenticating them against Scoro. The snapshot taken
    /// first is reused for the redirect decision, which is safe because this method only changes
    /// user data, not settings.
    /// </summary>
    public async Task<ConnectionAction> SaveUserSettingsFormAsync(UserSettingsForm form, CancellationToken cancellationToken)
    {
        var snapshot=_globalAppSettings.GetSnapshot();
        ScoroUser? userData = snapshot.GetScoroUserData(_ie);
        // Returns early without authenticating only when both the mask is unchanged and the
        // username matches the stored one. A changed username with the mask still in place sends
        // the mask string itself as the password.
        if (form.Password == "xxxxxxxxxxx")
            if (form.Username == userData?.Username)
            {
                return new ConnectionAction("save settings", ConnectionUrls.MyConnections, ConnectionActionType.Get);
            }

        // A null result or missing Settings throws rather than storing partial user data.
        var userSettings = await _dataProvider.AuthenticateAsync(form.Username, form.Password, cancellationToken).ConfigureAwait(false);
        if (userSettings?.Settings == null)
        {
            throw new InvalidOperationException("Did not get user data from Scoro");
        }

        // In single-tenant mode, one Scoro user id may be linked to only one local user. On a
        // clash, a URL-encoded error is returned as an Error action and nothing is stored.
        if (await CheckIfScoroUserAlreadyExistsAsync(userSettings.Settings.UserId)!.ConfigureAwait(false))
        {
            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var message = _connectionUrls.Message(CreateErrorMessage(translation, "Scoro user with same user Id already connected"), UrlMessageType.Error);
            return new ConnectionAction("Error", message, ConnectionActionType.Error);
        }

        // Uses the current scope in both modes, so credentials are stored for the current scope,
        // not globally.
        var updater=await _globalAppSettings.GetUpdaterAsync();
        try
        {
            updater.SetScoroUserData(new ScoroUser(form.Username, userSettings.Settings.UserId, userSettings.Token), _ie);
            await updater.CommitAsync().ConfigureAwait(false);
            
            // Under multitenancy, a user who has no plugin settings yet is sent to the settings
            // form. In every other case the target is My Connections.
            var myConntions = _multitenancySettings.Enabled ? 
                                snapshot.GetScoroSettings()==null ? 
                                    _connectionUrls.MyConnectionsForm("settings") 
                                    : ConnectionUrls.MyConnections:
                                ConnectionUrls.MyConnections;

            return new ConnectionAction("save settings", myConntions, ConnectionActionType.Get);
        }
        finally
        {
            updater?.Dispose();
        }
    }

    /// <summary>
    /// Validates starting tags, stores the settings, adjusts the sync start date, clears sync data
    /// when sync is turned off, reschedules syncing, and starts a background tag refresh.
    /// Validation failure returns an error bound to the starting-tags field and changes nothing.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        var startingTags = PluginStartingTagsHelper.SplitStringOrNull(form.StartingTags);
        // The validator gives back a translation key, which is resolved here for the error text.
        if (!_startingTagsValidator.Validate(ScoroPlugin.Id, startingTags, out var translationKey))
        {
            return new ConnectionAction("settings error", null, null, null, null,
                new []{new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper[translationKey])});
        }

        // The old settings are read before the update so that the on/off transition of SyncToScoro
        // can be detected both inside and after the updater block.
        var oldSettings = _globalAppSettings
            .GetSnapshot()
            .GetScoroSettings();
        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync()
                .ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);
        using (updater)
        {
            // The day count is null when resolved tasks are hidden. Otherwise it is defaulted and
            // clamped to 1..365, e.g. null→30, 400→365, 0→1, 14→14.
            updater.SetScoroSettings(new ScoroSettings(PluginStartingTagsHelper.SplitString(form.StartingTags),
                form.ShowResolved,
                !form.ShowResolved ? null
                    : form.ResolvedWithinDays is null ? DefaultResoledDays
                    : form.ResolvedWithinDays > 365 ? 365
                    : form.ResolvedWithinDays < 1 ? 1
                    : form.ResolvedWithinDays, form.Assigned, form.SyncToScoro));

            // Sync start date rules: switching sync from on to off clears the date, and switching
            // from off or unset to on sets it to today. Leaving it on keeps the original start
            // date, and leaving it off changes nothing.
            if ((oldSettings?.SyncToScoro ?? false) && !form.SyncToScoro)
            {
                updater.SetScoroSyncStartDate(null);
            }
            else if (oldSettings is null || !oldSettings.SyncToScoro)
            {
                if (form.SyncToScoro)
                {
                    updater.SetScoroSyncStartDate(Clock.Today());

                }
            }

            await updater.CommitAsync().ConfigureAwait(false);
        }

        // Runs after the commit and outside the updater, so if deletion fails the new settings are
        // already saved. Only the on-to-off transition deletes the sync report and this tenant's
        // synced time entries.
        if ((oldSettings?.SyncToScoro ?? false) && !form.SyncToScoro)
        {
            await _syncReportDatabase.DeleteAllAsync().ConfigureAwait(false);
            await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
        }

        // Called on every successful save, whatever the sync flag is.
        _syncScheduler.Schedule();

        // load tags on form edit
        StartAndForget();

        return new ConnectionAction("save settings", _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Get);
    }

    /// <summary>
    /// Order matters: the scheduler is stopped before any data is removed. Each user's credentials
    /// are deleted before the shared configuration and sync data.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await _syncScheduler.Stop().ConfigureAwait(false);
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await RemoveConfigurationAsync().ConfigureAwait(false);

        return new ConnectionAction("remove all", null, ConnectionActionType.DeletePlugin);
    }

    /// <summary>
    /// Removes the current scope's Scoro data and the current user's tag combinations. The sync
    /// report and synced time entries are deleted only under multitenancy; in single-tenant mode
    /// they belong to the shared configuration and are kept.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        try
        {
            updater.DeleteScoro();
            await updater.CommitAsync().ConfigureAwait(false);

            if (_multitenancySettings.Enabled)
            {
                await _syncReportDatabase.DeleteAllAsync().ConfigureAwait(false);
                await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            }

            await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_userAccessor.User.UserId).ConfigureAwait(false);

            return new ConnectionAction("disconnected", null, ConnectionActionType.DeletePlugin);
        }
        finally
        {
            updater?.Dispose();
        }
    }

    /// <summary>
    /// Deletes Scoro data in the same scope the admin configuration is saved in, then the sync
    /// stores. Tag combinations are removed for the current user under multitenancy, and with a
    /// null user id otherwise.
    /// </summary>
    private async Task RemoveConfigurationAsync()
    {
        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync()
                .ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync()
                .ConfigureAwait(false);
        try
        {
            updater.DeleteScoro();
            await updater.CommitAsync().ConfigureAwait(false);
            await _syncReportDatabase.DeleteAllAsync().ConfigureAwait(false);
            await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null)
                .ConfigureAwait(false);
        }
        finally
        {
            updater?.Dispose();
        }
    }

    /// <summary>
    /// Queues the tenant's tag combination refresh without awaiting it, so SaveSettingsFormAsync
    /// returns before it finishes. The task is keyed to the current user and carries translation
    /// keys for its progress and error messages. It receives the runner's cancellation token, not
    /// the request's.
    /// </summary>
    private void StartAndForget()
    {
        _longRunningTaskRunner.StartAndForget(_userAccessor.User.UserId, "Scoro/getTasks",
            "scoro.gettingTasks", "scoro.errorGettingTasks", null, ct => _tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync(ct));
    }

    /// <summary>
    /// Opens an updater only for users whose user scope holds Scoro data. Each user is committed
    /// separately, so a failure partway leaves earlier users already cleared.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in users)
        {
            if (_globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetScoroUserData(_ie) == null)
                continue;

            using (var updater = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId)).ConfigureAwait(false))
            {
                updater.DeleteScoro();
                await updater.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Under multitenancy the check is skipped and always reports no clash. Otherwise it scans
    /// every other local user's scoped Scoro data for the same Scoro user id; the current user is
    /// excluded so re-saving one's own link is allowed. Users with no data yield null, which never
    /// matches.
    /// </summary>
    private async Task<bool> CheckIfScoroUserAlreadyExistsAsync(int userId, CancellationToken cancellationToken = default)
    {
        if (_multitenancySettings.Enabled)
        {
            return false;
        }

        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var existingUsersData = users.Where(user => user.UserId != _userAccessor.User.UserId)
            .Select(user => _globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetScoroUserData(_ie));

        return existingUsersData.Any(userData => userData?.UserId == userId);
    }

    /// <summary>
    /// The translated prefix and the English message are joined with no separator, then URL-encoded
    /// so the text can be embedded in the message URL.
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message)
    {
        return EncodeMessage(translation.Mapper.GetValueOrDefault("scoro.connectionError") + message);
    }

    private string EncodeMessage(string message)
    {
        return HttpUtility.UrlEncode(message);
    }
}
