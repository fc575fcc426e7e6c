/*
 * Builds and saves the plugin's two connection forms: a configuration form for company, public and
 * private key and server location, and a settings form for the completed-ticket window, the
 * assignment filter, the sync toggle, starting tags and the user mapping. Saving the configuration
 * first proves the credentials with a live member-info call and only then commits them. Saving
 * settings validates the tags, commits the settings, reconciles the per-user mappings, clears sync
 * data if sync was switched off, reschedules sync and starts a background tag-combination refresh.
 * With multitenancy enabled, writes go through the default-scoped updater and only the current
 * user is mapped; otherwise the global scope and an editable mapper are used. The removal paths
 * delete the configuration, user mappings, sync reports, synced entries and cached tag
 * combinations.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports.Database;

public class SettingsService
{
    public static readonly string SourceName = "CyveTor/ConnectWise";
    public static readonly string SettingsCheckboxFormId = "showCompleted";
    public static readonly string SettingsCheckboxOptionFormId = "completedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsSyncToConnectWiseId = "syncToConnectWise";
    public static readonly string SettingsStartingTagsFormId = "startingTags";
    public static readonly string SettingsUserMapperId = "userMapper";
    public static readonly string ConfigurationHelpLink = "https://docs.product.example/docs/server/administration/configuration/connectWise";
    /// <summary>
    /// Fallback day count used both for prefilling the form and for saving when no value is given,
    /// e.g. ShowCompleted true with CompletedWithinDays null stores 30.
    /// </summary>
    private const int DefaultResolvedDays = 30;
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    private readonly IE _ie;
    private readonly ConnectionUrls _connectionUrls;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly StartingTagsValidator _startingTagsValidator;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly IDataProvider _dataProvider;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly ConnectWiseTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly SyncScheduler _syncScheduler;
    private readonly ConnectWiseSyncReportDatabase _syncReportDatabase;
    private readonly ConnectWiseSyncedTimeEntriesDatabase _syncedTimeEntriesDatabase;

    public SettingsService(
        GlobalAppSettings appSettings,
        TranslationCache translationCache,
        IE ie,
        ConnectionUrls connectionUrls,
        IMultitenancySettings multitenancySettings,
        StartingTagsValidator startingTagsValidator,
        IUserDatabase userDatabase,
        IUserAccessor userAccessor,
        IDataProvider dataProvider,
        TagCombinationsCache tagCombinationsCache,
        LongRunningTaskRunner longRunningTaskRunner,
        ConnectWiseTagCombinationsUpdater tagCombinationsUpdater,
        SyncScheduler syncScheduler,
        ConnectWiseSyncReportDatabase syncReportDatabase,
        ConnectWiseSyncedTimeEntriesDatabase syncedTimeEntriesDatabase)
    {
        _appSettings = appSettings;
        _translationCache = translationCache;
        _ie = ie;
        _connectionUrls = connectionUrls;
        _multitenancySettings = multitenancySettings;
        _startingTagsValidator = startingTagsValidator;
        _userDatabase = userDatabase;
        _userAccessor = userAccessor;
        _dataProvider = dataProvider;
        _tagCombinationsCache = tagCombinationsCache;
        _longRunningTaskRunner = longRunningTaskRunner;
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _syncScheduler = syncScheduler;
        _syncReportDatabase = syncReportDatabase;
        _syncedTimeEntriesDatabase = syncedTimeEntriesDatabase;
    }

    /// <summary>
    /// Each field is prefilled from the stored configuration; with nothing stored, configuration is
    /// null and every prefill is null, so the first setup renders empty inputs.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        var snapshot = _appSettings.GetSnapshot();
        var configuration = snapshot.GetConnectWiseConfiguration(_ie);

        var formTitle = $"{translation.Mapper.GetValueOrDefault(SourceName)} - {translation.Mapper.GetValueOrDefault("configuration")} ";
        var configHelpLink = $"{ConfigurationHelpLink}";

        return new ConnectionForm(
            formTitle,
            configHelpLink,
            [
                new ConnectionInputField(
                    "companyName",
                    ConnectionInputField.TypeString,
                    translation.Mapper["connectWise.companyName"],
                    null,
                    null,
                    configuration?.CompanyId,
                    null,
                    null),
                new ConnectionInputField(
                    "publicKey",
                    ConnectionInputField.TypeString,
                    translation.Mapper["connectWise.userPublicKey"],
                    null,
                    null,
                    configuration?.PublicKey,
                    translation.Mapper["connectWise.userPublicKeyHelp"],
                    null),
                new ConnectionInputField(
                    "privateKey",
                    ConnectionInputField.TypePassword,
                    translation.Mapper["connectWise.userPrivateKey"],
                    null,
                    null,
                    configuration?.PrivateKey,
                    null,
                    null),
                new ConnectionRadio(
                    "serverLocation",
                    translation.Mapper["connectWise.serverLocation"],
                    null,
                    null,
                    [
                        new("Europe", snapshot.Get<string>("connectWisePsa.euUrl") ?? "https://eu.myconnectwise.net"),
                        new("America", snapshot.Get<string>("connectWisePsa.naUrl") ?? "na.myconnectwise.net"),
                        new("Australia", snapshot.Get<string>("connectWisePsa.auUrl") ?? "https://au.myconnectwise.net"),
                        new("Staging", snapshot.Get<string>("connectWisePsa.stagingUrl") ?? "https://staging.connectwisedev.com")
                    ],
                    configuration?.ServerLocation ?? null,
                    null)
            ],
            [
                new(
                    translation.Mapper["save"],
                    _connectionUrls.ApiAction("configure"),
                    ConnectionActionType.Post),
                new(
                    translation.Mapper["cancel"],
                    ConnectionUrls.ConnectionsConfiguration,
                    ConnectionActionType.Back)
            ],
            ConnectWisePlugin.IconName
        );
    }

    /// <summary>
    /// Nothing is persisted until the credentials work: building the API configuration and fetching
    /// the caller's member info must both succeed. Any exception from either step becomes a single
    /// form error on the serverLocation field carrying the exception message.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
        try
        {
            var cwConfiguration = ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfiguration(configuration);
            await _dataProvider.GetMyMemberInfo(cwConfiguration, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new ConnectionAction(
                "configuration error",
                formErrors: [
                    new ConnectionFormError("serverLocation", ex.Message)
                ]
            );
        }

        // Multitenant installs write through the default-scoped updater, single-tenant installs
        // through the global scope; the using declaration keeps the updater alive until the method
        // returns.
        using var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        updater.SetConnectWiseConfiguration(configuration, _ie);
        await updater.CommitAsync().ConfigureAwait(false);

        // Read after the commit: when no settings exist yet (first-time setup), the user goes
        // straight to the settings form; otherwise back to the connections list.
        if (_appSettings.GetSnapshot().GetConnectWiseSettings() == null)
        {
            return new ConnectionAction(
                "from save",
                _multitenancySettings.Enabled
                    ? _connectionUrls.MyConnectionsForm("settings")
                    : _connectionUrls.ConnectionsConfigurationForm("settings"),
                ConnectionActionType.Back);
        }

        return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Back);
    }

    /// <summary>
    /// Mapper data is loaded before any field is built, so this makes a remote member-list call
    /// even in multitenant mode, where the mapper field is not shown.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        var settingsSnapshot = _appSettings.GetSnapshot();
        var settings = settingsSnapshot.GetConnectWiseSettings();
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
        var mapperData = await CreateMapperDataAsync(cancellationToken).ConfigureAwait(false);

        // Local iterator materialized once by the collection spread below; it captures settings,
        // translation and mapperData from the enclosing method.
        IEnumerable<ConnectionField> GetFields()
        {
            yield return new ConnectionRadio(
                SettingsCheckboxFormId,
                translation.Mapper["connectWise.completedTicketsWithinDays"],
                null,
                null,
                [
                    new(translation.Mapper["yes"], true),
                    new(translation.Mapper["no"], false),
                ],
                settings?.ShowCompletedProjects ?? false,
                translation.Mapper["connectWise.completedTicketsWithinDaysHelp"]);
            // Number field tied to the show-completed radio and the value true; it is prefilled
            // with the stored day count, or 30 when none is stored.
            yield return new ConnectionInputField(
                SettingsCheckboxOptionFormId,
                ConnectionInputField.TypeNumber,
                translation.Mapper["connectWise.completedWithinDays"],
                SettingsCheckboxFormId,
                true,
                settings?.ResolvedWithinDays == null ? DefaultResolvedDays.ToString() : settings.ResolvedWithinDays.ToString());
            // With no stored settings the radio preselects true, the "owned by me/user" option,
            // rather than showing all tickets.
            yield return new ConnectionRadio(
                SettingsAssignedFormId,
                translation.Mapper["connectWise.showTickets"],
                null,
                null,
                [
                    new(translation.Mapper["connectWise.all"], false),
                    new(_multitenancySettings.Enabled ? translation.Mapper.GetValueOrDefault("connectWise.ownedByMe") : translation.Mapper.GetValueOrDefault("connectWise.ownedByUser"), true),
                ],
                settings?.AssignedOnly ?? true);
            yield return new ConnectionRadio(
                SettingsSyncToConnectWiseId,
                translation.Mapper.GetValueOrDefault("connectWise.syncToConnectWise"),
                null,
                null,
                [
                    new(translation.Mapper.GetValueOrDefault("yes"), true),
                    new(translation.Mapper.GetValueOrDefault("no"), false),
                ],
                settings?.SyncToConnectWise ?? false);
            // Stored tags are shown comma-joined, e.g. ["A","B"] becomes "A, B"; with no stored
            // tags a default tag is suggested.
            yield return new ConnectionInputField(
                SettingsStartingTagsFormId,
                ConnectionInputField.TypeString,
                translation.Mapper["connectWise.startingTags"],
                value: settings?.StartingTags == null ? "ConnectWise PSA" : string.Join(", ", settings.StartingTags));

            // The mapper appears only in single-tenant mode; in multitenant mode
            // CreateUserConnections maps only the current user to their own member.
            if (!_multitenancySettings.Enabled)
            {
                yield return new ConnectionMapperField(
                    SettingsUserMapperId,
                    translation.Mapper["connectWise.userConnections"],
                    translation.Mapper["connectWise.cyveTorUser"],
                    translation.Mapper["connectWise.connectWiseUser"],
                    translation.Mapper["connectWise.newUserConnection"],
                    translation.Mapper["connectWise.userConnection"],
                    null,
                    null,
                    mapperData.CyveTorUsers,
                    mapperData.ConnectWiseUsers,
                    mapperData.MappedUsers,
                    null,
                    translation.Mapper["connectWise.connectedUsersHelp"]
                    );
            }
        }

        return new ConnectionForm(
            $"{translation.Mapper[SourceName]} - {translation.Mapper.GetValueOrDefault("settings")}",
            null,
            [.. GetFields()],
            [
                new(
                    translation.Mapper["save"],
                    _connectionUrls.ApiAction("settings"),
                    ConnectionActionType.Post),
                new(
                    translation.Mapper["cancel"],
                    _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration,
                    ConnectionActionType.Back)
            ],
            ConnectWisePlugin.IconName);
    }

    /// <summary>
    /// Order matters: validate, capture the old settings, commit the new settings and sync start
    /// date, reconcile the mappings, delete sync data on switch-off, then schedule and start the
    /// background refresh.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        // Check starting tags are valid
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
        // Validation runs before anything is written; on failure the returned error key is
        // translated and attached to the starting-tags field, and nothing is saved.
        if (!_startingTagsValidator.Validate(ConnectWisePlugin.Id, form.StartingTags.SplitStringOrNull(), out var error))
        {
            return new ConnectionAction(
                "settings error",
                formErrors: [
                    new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper[error])
                ]
            );
        }

        // Captured before the update so the sync on/off transition can be detected both inside and
        // after the updater block.
        var oldSettings = _appSettings.GetSnapshot().GetConnectWiseSettings();
        using (var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            // The day count is null when completed tickets are hidden, 30 when missing, and
            // otherwise clamped to 1..365: 500 becomes 365, 0 becomes 1, and 45 stays 45.
            updater.SetConnectWiseSettings(new ConnectWiseSettings(
                form.StartingTags.SplitString(),
                form.ShowCompleted,
                form.ShowCompleted == false
                    ? null
                    : form.CompletedWithinDays == null
                        ? DefaultResolvedDays
                        : form.CompletedWithinDays > 365
                            ? 365
                            : form.CompletedWithinDays < 1
                                ? 1
                                : form.CompletedWithinDays,
                form.Assigned,
                form.SyncToConnectWise));

            // Sync start date transitions: on to off clears it; off or never set to on sets today;
            // on to on leaves the existing date untouched.
            if ((oldSettings?.SyncToConnectWise ?? false) && !form.SyncToConnectWise)
            {
                updater.SetConnectWiseSyncStartDate(null);
            }
            else if (oldSettings?.SyncToConnectWise != true)
            {
                if (form.SyncToConnectWise)
                {
                    updater.SetConnectWiseSyncStartDate(Clock.Today());
                }
            }

            await updater.CommitAsync().ConfigureAwait(false);
        }

        // Runs after the settings commit; in multitenant mode it builds the API configuration from
        // a fresh snapshot, so it reads the just-committed values.
        await CreateUserConnections(form.UserMapper, CancellationToken.None).ConfigureAwait(false);

        // Same on-to-off test as above, taken from the pre-save settings; the tenant's sync
        // reports and synced time-entry records are then deleted.
        if ((oldSettings?.SyncToConnectWise ?? false) && !form.SyncToConnectWise)
        {
            await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
        }
        // Scheduling is requested on every successful save, whether or not sync is enabled.
        _syncScheduler.Schedule();

        // Not awaited: the tag-combination refresh runs in the background, reporting progress and
        // errors as notifications to the current user.
        StartAndForget();
        return new ConnectionAction("save settings", _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Back);
    }

    /// <summary>
    /// Reconciles the stored per-user mappings with a desired mapping. In single-tenant mode a null
    /// mapper means no change at all. In multitenant mode the mapper is ignored and the desired
    /// mapping is the current user to their own member from a live call.
    /// </summary>
    private async Task CreateUserConnections(MapperResult[]? userMapper, CancellationToken cancellationToken)
    {
        if (userMapper == null && !_multitenancySettings.Enabled)
        {
            return;
        }

        Dictionary<string, MapperOption> connectWiseUsersByCyveTorUserId;
        if (_multitenancySettings.Enabled)
        {
            var cwUser = await _dataProvider
                .GetMyMemberInfo(ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(_appSettings.GetSnapshot(), _ie), cancellationToken);
            connectWiseUsersByCyveTorUserId = new()
            {
                { _userAccessor.User.UserId.ToString(), new MapperOption(cwUser.Id.ToString(), cwUser.Identifier) }
            };
        }
        else
        {
            // ToDictionary throws if the submitted mapper lists the same local user twice.
            connectWiseUsersByCyveTorUserId = userMapper!.ToDictionary(x => x.First.Id, x => x.Second);
        }
        // Null skips the remote-existence filter, so mappings pointing at members the service no
        // longer returns are still seen and can be deleted.
        var currentMapped = await GetMappedUsers(null, cancellationToken).ConfigureAwait(false);
        var currentMappedDictionary = currentMapped.ToDictionary(x => x.First.Id, x => x.Second);

        // Example: current {1→A, 2→B} and desired {1→C, 3→D} gives deleted [2]; the loop below
        // then adds 1→C (member id changed) and 3→D.
        var deletedUsers = currentMapped.ExceptBy(connectWiseUsersByCyveTorUserId.Keys, u => u.First.Id).Select(u => u.First.Id); // any users we have a connection for but hasn't returned via the userMapper

        var usersToAdd = new List<(string UserId, MapperOption ConnectWiseUser)>();
        foreach (var mappedUser in connectWiseUsersByCyveTorUserId)
        {
            // Existing pairs are compared by member id only, so a pair with the same id but a
            // different name is not rewritten.
            if (!currentMappedDictionary.TryGetValue(mappedUser.Key, out var existingUser) || existingUser.Id != mappedUser.Value.Id)
            {
                usersToAdd.Add((mappedUser.Key, mappedUser.Value));
            }
        }

        // delete existing users
        foreach (var deletedUser in deletedUsers)
        {
            // Each user is handled with its own user-scoped updater and commit, so a failure
            // partway leaves earlier deletions committed.
            IGlobalAppSettingsUpdater updater = await _appSettings.GetUpdaterAsync(new[] { new SettingsScope("User", deletedUser) }).ConfigureAwait(false);
            using (updater)
            {
                updater.DeleteConnectWise();
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // add/update connections
        foreach (var (UserId, ConnectWiseUser) in usersToAdd)
        {
            IGlobalAppSettingsUpdater updater = await _appSettings.GetUpdaterAsync(new[] { new SettingsScope("User", UserId) }).ConfigureAwait(false);
            using (updater)
            {
                // The member id travels as a string in MapperOption and is parsed back; a
                // non-numeric id throws FormatException.
                updater.SetConnectWiseUser(new ConnectWiseUserDocument(
                    ConnectWiseUser.Name,
                    int.Parse(ConnectWiseUser.Id)
                ));
                await updater.CommitAsync();
            }
        }
    }

    /// <summary>
    /// Produces the mapped pairs, all local users, and all remote members as mapper options; an
    /// empty mapped list is passed as null.
    /// </summary>
    private async Task<UserMapperData> CreateMapperDataAsync(CancellationToken cancellationToken)
    {
        var cyveTorUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var connectWiseUsers = await _dataProvider.GetMembers(
            ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(_appSettings.GetSnapshot(), _ie),
            cancellationToken).ConfigureAwait(false);
        // Keyed by member id; a duplicate id from the service would make ToDictionary throw.
        var connectWiseUsersById = connectWiseUsers
            .ToDictionary(x => x.Id);

        var mappedUsers = await GetMappedUsers(connectWiseUsersById, cancellationToken).ConfigureAwait(false);

        return new(
            mappedUsers.Length == 0 ? null : mappedUsers,
            cyveTorUsers
                .Select(x => new MapperOption(x.UserId.ToString(), x.DisplayName))
                .ToArray(),
            connectWiseUsersById.Values
                .Select(x => new MapperOption(x.Id.ToString(), x.Identifier))
                .ToArray()
        );
    }

    /// <summary>
    /// Reads each user's user-scoped snapshot; entries without an Identifier are skipped, and when
    /// a member dictionary is given, mappings to members absent from it are dropped.
    /// </summary>
    private async Task<MapperResult[]> GetMappedUsers(Dictionary<int, Connectwise.Model.MemberInfo>? connectWiseUsersById, CancellationToken cancellationToken)
    {
        var cyveTorUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var mappedUsers = new List<MapperResult>();
        foreach (var user in cyveTorUsers)
        {
            var settings = _appSettings.GetSnapshot(SettingsScopes.User(user.UserId));
            var mappedConnectWiseUser = settings.GetConnectWiseUser();
            if (mappedConnectWiseUser?.Identifier != null)
            {
                if (connectWiseUsersById == null || connectWiseUsersById.ContainsKey(mappedConnectWiseUser.Id))
                {
                    mappedUsers.Add(new(
                        new(user.UserId.ToString(), user.DisplayName),
                        new(mappedConnectWiseUser.Id.ToString(), mappedConnectWiseUser.Identifier)
                    ));
                }
            }
        }

        return mappedUsers.ToArray();
    }

    /// <summary>
    /// In multitenant mode only the current user's connection and tenant data are removed;
    /// otherwise the scheduler is stopped first, then the user mappings are deleted, then the
    /// configuration.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        if (_multitenancySettings.Enabled)
        {
            await DisconnectUserAsync().ConfigureAwait(false);
            return new ConnectionAction("remove all", null, ConnectionActionType.Reload);
        }

        await _syncScheduler.Stop().ConfigureAwait(false);
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await RemoveConfigurationAsync().ConfigureAwait(false);

        return new ConnectionAction("remove all", null, ConnectionActionType.Reload);
    }

    /// <summary>
    /// The data deletions run inside the using block after the settings commit; tag combinations
    /// are removed for the current user id in multitenant mode, and with null otherwise.
    /// </summary>
    private async Task RemoveConfigurationAsync()
    {
        using (var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            updater.DeleteConnectWise();
            await updater.CommitAsync().ConfigureAwait(false);
            await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
            await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_multitenancySettings.Enabled ? _userAccessor.User.UserId : default(int?)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Always uses the default-scoped updater; the sync reports, synced entries and tag-combination
    /// data are deleted only when multitenancy is enabled.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        using (var updater = await _appSettings.GetUpdaterAsync().ConfigureAwait(false))
        {
            updater.DeleteConnectWise();
            await updater.CommitAsync().ConfigureAwait(false);
            if (_multitenancySettings.Enabled)
            {
                await _syncReportDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
                await _syncedTimeEntriesDatabase.DeleteAllForTenantAsync().ConfigureAwait(false);
                await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_userAccessor.User.UserId).ConfigureAwait(false);
            }
        }
        return new ConnectionAction("disconnected", null, ConnectionActionType.Reload);
    }

    /// <summary>
    /// The long-running task is tied to the current user and the "ConnectWise/getData" notification
    /// key; the translation keys name its progress and error messages.
    /// </summary>
    private void StartAndForget() => _longRunningTaskRunner.StartAndForget(
        userId: _userAccessor.User.UserId,
        notificationKey: "ConnectWise/getData",
        inProgressNotificationTranslationKey: "connectWise.gettingTickets",
        errorContentTranslationKey: "connectWise.errorGettingTickets",
        translationValues: null,
        executeAsync: ct => _tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync(ct)
    );

    /// <summary>
    /// Only users whose snapshot holds a mapping get an updater and a commit; users without one are
    /// skipped.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in users)
        {
            var userSettings = _appSettings.GetSnapshot(new[] { new SettingsScope("User", user.UserId.ToString()) });
            var mappedConnectWiseUser = userSettings.GetConnectWiseUser();
            if (mappedConnectWiseUser == null)
            {
                continue;
            }
            using (var updater = await _appSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }))
            {
                updater.DeleteConnectWise();
                await updater.CommitAsync().ConfigureAwait(false);
            }
        }
    }
}
