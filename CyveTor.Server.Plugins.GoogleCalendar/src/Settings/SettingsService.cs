/*
 * Builds and handles the Google Calendar connection forms: the per-user calendar selection form,
 * the admin OAuth client configuration form, and the disconnect and removal actions. Reads go
 * through snapshots of GlobalAppSettings. Writes go through an updater that is committed and then
 * disposed in a finally block. Saving a calendar selection creates the user's external timeline on
 * first use and stores its key. Changing the client ID or secret first returns a confirmation
 * action, and EditConfigurationFormAsync then wipes every user's timeline and settings before
 * saving. The OAuth flow is started by handing an AuthenticationSession to
 * AuthenticationSessionService.
 */
using System.Text.Json;
using System.Web;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.GoogleCalendar.Authentication;
using CyveTor.Server.Plugins.GoogleCalendar.DataAccess;
using Microsoft.AspNetCore.Http;
using GlobalAppSettings = Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public class SettingsService
{
    /// <summary>
    /// Combined with the tenant's user id in CreateTimelineAsync to form the timeline's environment
    /// id.
    /// </summary>
    public static readonly string DeviceId = "334a963d-f703-4a31-801d-c3baaa55c22d";

    /// <summary>
    /// Serves three purposes: the translation key for form titles, the change-log schema group
    /// name, and the TimelineSource name of created timelines.
    /// </summary>
    public static readonly string
        TimelineSourceName = "CyveTor/GoogleCalendar";

    public static readonly string TimelineDeviceName = "Google Calendar";
    public static readonly string ConfigurationHelpLink = "https://docs.timetracker.example/docs/server/administration/configuration/google-calendar";
    private readonly DataAccessApi _dataAccessApi;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;
    private readonly ConnectionUrls _connectionUrls;
    private readonly IE _ie;
    private readonly WebHostConfiguration _configuration;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly IUserAccessor _userAccessor;

    /// <summary>
    /// Read on each access, so it reflects the tenant the accessor currently resolves.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;

    public SettingsService(DataAccessApi dataAccessApi, GlobalAppSettings globalAppSettings, ITimelineService timelineService, IUserDatabase userDatabase, TranslationCache translationCache, ConnectionUrls connectionUrls, IE ie, WebHostConfiguration configuration, AuthenticationSessionService authenticationSessionService, IHttpContextAccessor httpContextAccessor, ITenantAccessor tenantAccessor, IUserAccessor userAccessor)
    {
        _dataAccessApi = dataAccessApi;
        _globalAppSettings = globalAppSettings;
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
        _connectionUrls = connectionUrls;
        _ie = ie;
        _configuration = configuration;
        _authenticationSessionService = authenticationSessionService;
        _httpContextAccessor = httpContextAccessor;
        _tenantAccessor = tenantAccessor;
        _userAccessor = userAccessor;
    }

    /// <summary>
    /// Returns object because it yields a ConnectionForm on success and a ConnectionAction on
    /// failure. Any exception from loading settings or calling the calendar API becomes a link to
    /// the error message page, which then leads back to My Connections.
    /// </summary>
    public async Task<object> GetSettingsFormAsync()
    {
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        try
        {
            var settings = await GetGoogleCalendarSettings().ConfigureAwait(false);

            // Each calendar becomes an option with its summary as label and its id as value. The
            // ids of checked calendars become the preselected values.
            var allCalendars = settings.Select(setting => new ConnectionOption(setting.Summary, setting.Id))
                .ToArray();

            var selectedCalendars = settings.Where(x => x.IsChecked).Select(x => (object)x.Id)
                .ToArray();

            return new ConnectionForm(
                $"{translation.Mapper.GetValueOrDefault(TimelineSourceName)} - {translation.Mapper.GetValueOrDefault("settings")}",
                null,
                [
                    new ConnectionMultiSelect("CalendarList", translation.Mapper["googleCalendar.availableCalendars"], null, null, allCalendars, selectedCalendars,
                        translation.Mapper["googleCalendar.selectOneCalendar"])
                ],
                [
                    new ConnectionAction(
                        translation.Mapper["save"],
                        _connectionUrls.ApiAction("settings"),
                        ConnectionActionType.POST
                    ),
                    new ConnectionAction(
                        translation.Mapper["cancel"],
                        ConnectionUrls.MyConnections,
                        ConnectionActionType.Link
                    ),
                ], "google-calendar.svg"
            );
        }
        catch (Exception ex)
        {
            // The full exception text, including its stack trace, is appended to the translated
            // prefix and URL-encoded by CreateErrorMessage.
            return new ConnectionAction(
                "settings error",
                _connectionUrls.Message(CreateErrorMessage(translation, ex.ToString()), UrlMessageType.Error, ConnectionUrls.MyConnections),
                ConnectionActionType.Link
            );
        }
    }

    /// <summary>
    /// Runs in two stages. A missing timeline key means this user has no timeline yet, so one is
    /// created before the selected calendar ids are stored.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form, CancellationToken cancellationToken = default)
    {
        if (_globalAppSettings.GetSnapshot().GetGoogleCalendarTimelineKey() == null)
        {
            await CreateTimelineAsync(_userAccessor.User, cancellationToken).ConfigureAwait(false);
        }

        // Obtained without an explicit scope, like the other user-level writes in this class. Only
        // configuration writes use GetUpdaterForGlobalScopeAsync.
        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);

        try
        {
            updater.SetGoogleCalendarSettings(form.CalendarList);
            await updater.CommitAsync().ConfigureAwait(false);

            return new ConnectionAction(
                "save settings",
                ConnectionUrls.MyConnections,
                ConnectionActionType.Link
            );
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// HttpContext is required because the redirect URI list is derived from the current request.
    /// If no configuration is saved yet, the client ID and secret fields start empty.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var configuration = _globalAppSettings.GetSnapshot().GetGoogleCalendarConfiguration(_ie);
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        // Offers three actions: test the entered credentials, post them to the configure endpoint,
        // or cancel back to the connections configuration page.
        return new ConnectionForm($"{translation.Mapper.GetValueOrDefault(TimelineSourceName)} - {translation.Mapper.GetValueOrDefault("configuration")}", ConfigurationHelpLink, [
                new ConnectionInputField("clientId", ConnectionInputField.TypeString, translation.Mapper["googleCalendar.clientId"], null, null,
                    configuration?.ClientId, null, null),
                new ConnectionInputField("clientSecret", ConnectionInputField.TypeString, translation.Mapper["googleCalendar.clientSecret"], null, null,
                    configuration?.ClientSecret, null, null),
                new ConnectionLabelsField("redirectUris", translation.Mapper["googleCalendar.redirectUris"], null, null,
                    _httpContextAccessor.HttpContext.Request
                        .GetPossibleUrls(_configuration,
                            _connectionUrls.RedirectUriEndpoint()), null, translation.Mapper["googleCalendar.redirectUrisHelp"])
            ],
            [
                new ConnectionAction(
                    translation.Mapper["googleCalendar.testConfiguration"],
                    _connectionUrls.ApiAction("testconnection"),
                    ConnectionActionType.POST
                ),
                new ConnectionAction(
                    translation.Mapper["save"],
                    _connectionUrls.ApiAction("configure"),
                    ConnectionActionType.POST
                ),
                new ConnectionAction(
                    translation.Mapper["cancel"],
                    ConnectionUrls.ConnectionsConfiguration,
                    ConnectionActionType.Link
                )
            ], "google-calendar.svg"
        );
    }

    /// <summary>
    /// Saves immediately when no configuration exists or the credentials are unchanged. When they
    /// change, nothing is saved here; the returned POST action points at EditConfiguration and
    /// carries a confirmation message.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
        var currentConfiguration = _globalAppSettings
            .GetSnapshot()
            .GetGoogleCalendarConfiguration(_ie);

        if (currentConfiguration != null)
        {
            // Ordinal comparison. For example, a stored ClientId "a" against a submitted "b" takes
            // the warning path, while two null secrets count as equal.
            if (!string.Equals(currentConfiguration.ClientSecret, configuration.ClientSecret) ||
                !string.Equals(currentConfiguration.ClientId, configuration.ClientId))
            {
                var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

                // Falls back to a built-in English text when no translation exists for the key.
                var warningMessage = translation
                    .Mapper.GetValueOrDefault("googleCalendar.saveConfigurationWarning")
                                     ?? "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";

                return new ConnectionAction(
                    "from save to edit",
                    _connectionUrls.EditConfiguration(),
                    ConnectionActionType.POST,
                    warningMessage
                );
            }
        }

        await SaveConfiguration(configuration).ConfigureAwait(false);

        return new ConnectionAction(
            "from save",
            ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Link
        );
    }

    /// <summary>
    /// The target of the confirmed warning from SaveConfigurationFormAsync. Timelines and settings
    /// of all users are deleted before the new credentials are stored, because data tied to the old
    /// client would no longer match.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
        await SaveConfiguration(configuration).ConfigureAwait(false);

        return new ConnectionAction(
            "edit config",
            ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Link
        );
    }

    /// <summary>
    /// Disconnects only the current user: their timeline is deleted if a key is stored, then their
    /// Google Calendar settings are removed. The returned action carries no URL.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        var timelineKey = _globalAppSettings.GetSnapshot().GetGoogleCalendarTimelineKey();

        if (timelineKey != null)
        {
            await _timelineService.DeleteTimelineAsync(timelineKey, "User removed google calendar plugin").ConfigureAwait(false);
        }

        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        try
        {
            updater.DeleteGoogleCalendar();
            await updater.CommitAsync().ConfigureAwait(false);

            return new ConnectionAction(
                "disconnected",
                null,
                ConnectionActionType.None
            );
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// Order matters here. Per-user data is removed while the stored configuration still exists,
    /// and the global configuration is deleted last.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);

        await RemoveConfiguration().ConfigureAwait(false);

        return new ConnectionAction(
            "remove all",
            null,
            ConnectionActionType.None);
    }

    /// <summary>
    /// Stores the token through SetGoogleCalendarRefreshToken together with _ie. The update is
    /// committed before the updater is disposed.
    /// </summary>
    public async Task SaveRefreshTokenAsync(string refreshToken)
    {
        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        try
        {
            updater.SetGoogleCalendarRefreshToken(refreshToken, _ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// Each call makes a fresh GUID key, so calling it twice creates two timelines.
    /// SaveSettingsFormAsync avoids that by checking for an existing key first.
    /// </summary>
    public async Task CreateTimelineAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        var environment = new SystemEnvironment
        {
            { "deviceSystemName", TimelineDeviceName },
            { "deviceName", TimelineDeviceName },
            { "environmentId", PluginEnvironmentId.Create(DeviceId, Tenant.UserId) },
        };

        var timelineKey = Guid.NewGuid().ToString();
        var createTimeline = CreateTimeline.External(
            timelineKey,
            null,
            environment,
            user.UserId,
            null,
            ChangeLogSchemas.Group.CreateInherited(TimelineSourceName, new Version(1, 0, 0, 0)),
            null,
            SystemEnvironment.CreateCurrent(
                SystemInfo.Current,
                _globalAppSettings.GetSnapshot().GetEnvironment()
            ),
            new TimelineSource(TimelineSourceName)
        );


        var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        try
        {
            // The timeline is created before its key is committed to settings, so a failed or
            // cancelled creation stores no key and the next save in SaveSettingsFormAsync tries again.
            await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);

            updater.SetGoogleCalendarTimelineKey(timelineKey);
            await updater.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// Needs both a request and a saved configuration, and throws InvalidOperationException without
    /// either. It returns the URI produced by StartSession as a link for the browser to follow.
    /// </summary>
    public ConnectionAction GetOAuthUriAction()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var configuration = _globalAppSettings.GetSnapshot().GetGoogleCalendarConfiguration(_ie);

        if (configuration == null)
        {
            throw new InvalidOperationException("Configuration not set");
        }

        // The with expression copies the record, so the stored configuration is unchanged. A
        // missing RedirectUri falls back to the absolute URL of the redirect endpoint on the
        // current request's host.
        configuration = configuration with
        {
            RedirectUri = configuration.RedirectUri ??
                          _httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())
        };

        var authenticationSession = new AuthenticationSession(configuration);
        var actionUri = _authenticationSessionService.StartSession(authenticationSession);
        return new ConnectionAction(
            "OAuthUri",
            actionUri,
            ConnectionActionType.Link
        );
    }

    /// <summary>
    /// Walks every user in the database and reads each one's own settings scope. Users without a
    /// stored timeline key are skipped and keep their settings untouched.
    /// </summary>
    private async Task RemovePluginUsersData(CancellationToken cancellationToken)
    {
        foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            var timelineKey = _globalAppSettings
                .GetSnapshot([new SettingsScope("User", user.UserId.ToString())])
                .GetGoogleCalendarTimelineKey();

            if (timelineKey != null)
            {
                await _timelineService.DeleteTimelineAsync(timelineKey, "Admin removed Google Calendar plugin").ConfigureAwait(false);

                // Scoped to the same user as the snapshot above. The using declaration disposes it
                // at the end of each loop iteration.
                using var updater = await _globalAppSettings
                    .GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) })
                    .ConfigureAwait(false);

                updater.DeleteGoogleCalendar();
                await updater.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Writes to the global scope, so the configuration is shared by all users of the tenant.
    /// </summary>
    private async Task SaveConfiguration(Configuration configuration)
    {
        var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        try
        {
            updater.SetGoogleCalendarConfiguration(configuration, _ie);

            await updater.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            updater.Dispose();
        }
    }

    private async Task RemoveConfiguration()
    {
        var globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        try
        {
            globalUpdater.DeleteGoogleCalendar();
            await globalUpdater.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            globalUpdater.Dispose();
        }
    }

    /// <summary>
    /// Loads the live calendar list from the API and marks the saved selection on it. Saved ids
    /// that no longer appear in the list are dropped without notice.
    /// </summary>
    private async Task<SettingsCalendar[]> GetGoogleCalendarSettings()
    {
        var selectedCalendarSettingItems = _globalAppSettings.GetSnapshot()
            .GetGoogleCalendarSettings();

        var calendars = (await _dataAccessApi.GetCalendarList().ConfigureAwait(false))
            .Select(SettingsCalendar.CreateFromCalendar)
            .ToArray();

        // With no saved selection, calendars keep whatever IsChecked value CreateFromCalendar gave
        // them.
        if (selectedCalendarSettingItems.IsNullOrEmpty())
        {
            return calendars;
        }

        // For example, a saved selection of ["a"] against calendars a and b yields a checked and b
        // unchecked.
        return calendars.Select(c => c with { IsChecked = selectedCalendarSettingItems.Contains(c.Id) }).ToArray();
    }

    /// <summary>
    /// The prefix and message are joined without a separator, and a missing translation leaves just
    /// the message. The result is URL-encoded so it can travel inside the message URL.
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message)
    {
        return HttpUtility.UrlEncode(translation.Mapper.GetValueOrDefault("googleCalendar.connectionError") + message);
    }
}
