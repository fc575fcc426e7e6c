/*
 * Decides which Google Calendar entries the host's connection screens show, based on the app
 * settings snapshot, the translations and the timelines in each ConnectionContext. A client counts
 * as configured when both ClientId and ClientSecret are set. A user counts as connected when the
 * stored timeline key matches a timeline in the context. Each public method turns these states,
 * plus SSO and the user's plugin rights, into connections, connection types, onboarding entries or
 * admin configuration actions that point at plugin URLs built by ConnectionUrls. Checking the
 * connection also removes stored plugin settings whose timeline has gone.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public class ConnectionProvider : IConnectionProvider, IConnectionConfigurationProvider
{
    /// <summary>
    /// Compared with the configured authentication type to detect SSO. Under SSO the admin
    /// configuration entry is hidden, and so is the onboarding entry while the client is
    /// unconfigured.
    /// </summary>
    private const string OpenIdConnectAuthenticationType = "OpenIdConnect";

    private readonly GarbageCollector _garbageCollector;
    private readonly ConnectionUrls _connectionUrls;
    private readonly IE _ie;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ConnectionProvider(
        GarbageCollector garbageCollector,
        ConnectionUrls connectionUrls,
        IE ie,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _garbageCollector = garbageCollector;
        _connectionUrls = connectionUrls;
        _ie = ie;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public Connection[] GetConnections(ConnectionContext context)
    {
        // Connected users get one entry offering settings (shown as a form) and disconnect (run in
        // the background); everyone else gets none.
        if (!IsConnected(context))
        {
            return [];
        }

        return
        [
            GetConnection(context, "googleCalendar.descriptionIfConnected",
            [
                new ConnectionAction(context.Translation["googleCalendar.settings"], _connectionUrls.MyConnectionsForm("settings"), ConnectionActionType.ShowForm),
                new ConnectionAction(context.Translation["googleCalendar.disconnect"], _connectionUrls.ApiAction("disconnect"), ConnectionActionType.RunInBackground)
            ])
        ];
    }

    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetGoogleCalendarConfiguration(_ie);
        // A null configuration also fails the property pattern, so missing settings count as
        // unconfigured.
        bool isConfigured = configuration is { ClientId: not null, ClientSecret: not null };

        // Connection is checked first, so a connected user sees no type to add even when the
        // client is configured, and a stale timeline key is cleaned up even when it is not.
        if (IsConnected(context))
        {
            return [];
        }

        if (!isConfigured)
        {
            return [];
        }

        return
        [
            new ConnectionType(
                    context.Translation["googleCalendar.name"],
                    context.Translation["googleCalendar.description"],
                    new ConnectionAction(
                        context.Translation["googleCalendar.connect"],
                        _connectionUrls.OAuthUri(),
                        ConnectionActionType.RunInBackground),
                    GoogleCalendarPlugin.IconName)
        ];
    }

    public OnboardingConnection? GetHelpConnection(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetGoogleCalendarConfiguration(_ie);
        bool isConfigured = configuration is { ClientId: not null, ClientSecret: not null };

        bool isUsingSso = context.AppSettingsSnapshot.AuthenticationType() == OpenIdConnectAuthenticationType;

        // The checks run in priority order: SSO without credentials hides the entry, and an
        // existing timeline key shows a disabled connected state. Otherwise credentials offer the
        // OAuth connect, plugin managers get the configure form, and anyone else is asked to
        // contact an administrator.
        if (isUsingSso && !isConfigured)
        {
            return null;
        }

        // Only the key is tested here, not the timeline behind it, so no stale-key cleanup happens
        // on this path.
        if (context.AppSettingsSnapshot.GetGoogleCalendarTimelineKey() != null)
        {
            return new OnboardingConnection(
                GoogleCalendarPlugin.Id,
                context.Translation["googleCalendar.name"],
                context.Translation["googleCalendar.onboardingDescription"],
                IsActionDisabled: true,
                new ConnectionAction(context.Translation["administration.plugins.connected"], null),
                IconName: GoogleCalendarPlugin.IconName);
        }

        if (isConfigured)
        {
            return new OnboardingConnection(
                GoogleCalendarPlugin.Id,
                context.Translation["googleCalendar.name"],
                context.Translation["googleCalendar.onboardingDescription"],
                IsActionDisabled: false,
                new ConnectionAction(context.Translation["googleCalendar.connect"], _connectionUrls.OAuthUri(), ConnectionActionType.RunInBackground),
                IconName: GoogleCalendarPlugin.IconName);
        }

        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins))
        {
            return new OnboardingConnection(
                GoogleCalendarPlugin.Id,
                context.Translation["googleCalendar.name"],
                context.Translation["googleCalendar.onboardingDescription"],
                IsActionDisabled: false,
                new ConnectionAction(
                    context.Translation["googleCalendar.configure"],
                    _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.ShowForm),
                IconName: GoogleCalendarPlugin.IconName);
        }

        // No URI is passed here; the action carries only the contact-administrator message.
        return new OnboardingConnection(
            GoogleCalendarPlugin.Id,
            context.Translation["googleCalendar.name"],
            context.Translation["googleCalendar.onboardingDescription"],
            IsActionDisabled: false,
            new ConnectionAction(
                context.Translation["googleCalendar.connect"],
                messageQuestion: context.Translation["administration.plugins.contactAdministratorMessage"]),
            IconName: GoogleCalendarPlugin.IconName);
    }

    public Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetGoogleCalendarConfiguration(_ie);
        bool isConfigured = configuration is { ClientId: not null, ClientSecret: not null };
        bool isUsingSso = context.AppSettingsSnapshot.AuthenticationType() == OpenIdConnectAuthenticationType;

        // Under SSO no configuration entry is returned, whether or not credentials exist.
        if (isUsingSso)
        {
            return null;
        }

        return GetConnection(context, "googleCalendar.description", CreateConfigurationActions(isConfigured, context));
    }

    private bool IsConnected(ConnectionContext context)
    {
        var appSettings = context.AppSettingsSnapshot;
        var scopes = appSettings.Scopes;

        string? timelineKey = appSettings.GetGoogleCalendarTimelineKey();

        if (timelineKey == null)
        {
            return false;
        }

        // A null Timelines list also yields null here; SingleOrDefault throws if two timelines
        // share the key.
        var timeline = context.Timelines?.SingleOrDefault(x => x.TimelineKey == timelineKey);

        if (timeline == null)
        {
            // The key points at no timeline, so the plugin's settings in the snapshot's scopes are
            // deleted. The task is not awaited, and false is returned straight away.
            _garbageCollector.DeletePluginDataAsync(scopes).Forget();
            return false;
        }

        return true;
    }

    private ConnectionAction[] CreateConfigurationActions(bool isConfigured, ConnectionContext context)
    {
        // Without credentials only the configure form is offered. With them, the same form is
        // offered as edit, plus a background remove action that carries the removal warning text.
        if (!isConfigured)
        {
            return
            [
                new ConnectionAction(
                    context.Translation["googleCalendar.configure"],
                    _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.ShowForm),
            ];
        }

        return
        [
            new ConnectionAction(context.Translation["edit"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.ShowForm),
            new ConnectionAction(context.Translation["googleCalendar.deleteConfiguration"], _connectionUrls.ApiAction("remove"), ConnectionActionType.RunInBackground, context.Translation["googleCalendar.removeWarning"]),
        ];
    }

    private Connection GetConnection(ConnectionContext context, string descriptionTranslationKey, ConnectionAction[] actions)
    {
        // The plugin name translation fills both the first and the third arguments.
        return new Connection(
            context.Translation["googleCalendar.name"],
            context.Translation[descriptionTranslationKey],
            context.Translation["googleCalendar.name"],
            actions,
            GoogleCalendarPlugin.IconName);
    }
}
