/*
 * Decides which entries for this plugin the host's connection pages show, reading configuration
 * and the stored timeline key from the context's settings snapshot. Connected means a stored
 * timeline key matches one of the context's timelines; a stored key without a match starts a
 * background deletion of the plugin's settings. Configured means the stored configuration has both
 * a client id and a client secret. Connected users get settings and disconnect actions, while
 * configured but unconnected users get a connect type. The configuration entry is hidden under
 * OpenIdConnect authentication.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Office365CalendarPlugin = CyveTor.Server.Plugins.Office365Calendar.Office365CalendarPlugin;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public class ConnectionProvider : IConnectionProvider, IConnectionConfigurationProvider
{
    private readonly GarbageCollector _garbageCollector;
    private readonly ConnectionUrls _connectionUrls;
    private readonly IE _ie;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ConnectionProvider(GarbageCollector garbageCollector,
        ConnectionUrls connectionUrls,
        IE ie,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _garbageCollector = garbageCollector;
        _connectionUrls = connectionUrls;
        _ie = ie;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <summary>
    /// Returns an empty array unless connected; otherwise it returns one entry whose settings
    /// action opens a form and whose disconnect action posts to the disconnect endpoint.
    /// </summary>
    public Connection[] GetConnections(ConnectionContext context)
    {
        if (!IsConnected(context)) return Array.Empty<Connection>();

        return
        [
            GetConnection(context, "office365Calendar.descriptionIfConnected", [
                new ConnectionAction(context.Translation["office365Calendar.settings"], _connectionUrls.MyConnectionsForm("settings"), ConnectionActionType.OpenForm),
                new ConnectionAction(context.Translation["office365Calendar.disconnect"], _connectionUrls.ApiAction("disconnect"), ConnectionActionType.ReturnPostResponse)
            ])
        ];
    }

    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetOffice365CalendarConfiguration(_ie);
        var isConfigured = configuration != null
                           && configuration.ClientId != null
                           && configuration.ClientSecret != null;
        // The connect type is offered only when the user is not connected and the plugin is fully
        // configured; for example, a configuration with a null ClientSecret yields an empty array.
        if (IsConnected(context) || !isConfigured) return Array.Empty<ConnectionType>();

        var description = context.Translation["office365Calendar.description"];
        var name = context.Translation["office365Calendar.name"];
        var connectAction = new ConnectionAction(context.Translation["office365Calendar.connect"], _connectionUrls.OAuthUri(), ConnectionActionType.ReturnPostResponse);
        var iconName = Office365CalendarPlugin.IconName;
        return [new ConnectionType(name, description, connectAction, iconName)];
    }

    /// <summary>
    /// Picks one onboarding entry in priority order: none under OpenIdConnect while unconfigured,
    /// then connected with a disabled button, then connect, then configure for users who may manage
    /// plugins, and finally a connect action with no URL that carries the contact-administrator
    /// message.
    /// </summary>
    public OnboardingConnection? GetHelpConnection(ConnectionContext context)
    {
        var appSettings = context.AppSettingsSnapshot;
        var isOpenIdConnect = appSettings.AuthenticationType() == "OpenIdConnect";
        var configuration = context.AppSettingsSnapshot.GetOffice365CalendarConfiguration(_ie);
        var isConfigured = configuration != null
                           && configuration.ClientId != null
                           && configuration.ClientSecret != null;

        if (isOpenIdConnect && !isConfigured)
        {
            return null;
        }

        // Only the presence of a timeline key counts here, unlike IsConnected, which also checks
        // that the timeline exists and may start a deletion.
        if (context.AppSettingsSnapshot.GetOffice365CalendarTimelineKey() != null)
        {
            // Connected
            return CreateOnboardingConnection(true, new ConnectionAction(context.Translation["administration.plugins.connected"]));
        }

        if (isConfigured)
        {
            // Not connected but configured
            return CreateOnboardingConnection(false, new ConnectionAction(context.Translation["office365Calendar.connect"], _connectionUrls.OAuthUri(), ConnectionActionType.ReturnPostResponse));
        }

        // Permission comes from the current authorization token, not from the context.
        var isAdmin = _authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins);
        if (isAdmin)
        {
            // Not connected and not configured, but has permission to configure
            return CreateOnboardingConnection(false, new ConnectionAction(context.Translation["office365Calendar.configure"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.OpenForm));
        }

        // Not connected, not configured and no configuration rights
        return CreateOnboardingConnection(false, new ConnectionAction(context.Translation["office365Calendar.connect"], null, null, context.Translation["administration.plugins.contactAdministratorMessage"]));

        // The local function captures context, so each branch supplies only the button state and
        // the action.
        OnboardingConnection CreateOnboardingConnection(bool disableButton, ConnectionAction action)
        {
            return new OnboardingConnection(Office365CalendarPlugin.Id,
                context.Translation["office365Calendar.name"],
                context.Translation["office365Calendar.onboardingDescription"],
                disableButton,
                action,
                Office365CalendarPlugin.IconName);
        }
    }

    /// <summary>
    /// Returns null under OpenIdConnect; otherwise it offers edit and delete actions when
    /// configured, or a single configure action when not.
    /// </summary>
    public Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetOffice365CalendarConfiguration(_ie);
        var isConfigured = configuration != null
                           && configuration.ClientId != null
                           && configuration.ClientSecret != null;
        var isOpenIdConnect = context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect";

        if (isOpenIdConnect)
        {
            return null;
        }

        return GetConnection(context, "office365Calendar.description", CreateConfigurationActions(isConfigured, context));
    }

    /// <summary>
    /// Has a side effect: a stored key without a matching timeline triggers deletion of the
    /// plugin's settings in the snapshot's scopes.
    /// </summary>
    private bool IsConnected(ConnectionContext context)
    {
        var appSettings = context.AppSettingsSnapshot;
        var scopes = appSettings.Scopes;
        var timelineKey = appSettings.GetOffice365CalendarTimelineKey();
        if (timelineKey == null) return false;

        // SingleOrDefault throws InvalidOperationException when two timelines share the key, and a
        // null Timelines list counts as no match.
        var timeline = context.Timelines?.SingleOrDefault(x => x.TimelineKey == timelineKey);

        if (timeline == null)
        {
            // The deletion is not awaited, so the method returns false at once; every call made
            // before the key is removed can start another deletion.
            _garbageCollector.DeletePluginDataAsync(scopes).Forget();
            return false;
        }

        return true;
    }

    private ConnectionAction[] CreateConfigurationActions(bool isConfigured, ConnectionContext context)
    {
        // When configured, the delete action also carries the removal warning text as its fourth
        // argument.
        return isConfigured switch
        {
            true =>
            [
                new ConnectionAction(context.Translation["edit"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.OpenForm),
                new ConnectionAction(context.Translation["office365Calendar.deleteConfiguration"], _connectionUrls.ApiAction("remove"), ConnectionActionType.ReturnPostResponse, context.Translation["office365Calendar.removeWarning"])
            ],
            false => [new ConnectionAction(context.Translation["office365Calendar.configure"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.OpenForm)]
        };
    }

    /// <summary>
    /// The translated name is passed twice to Connection, in the first and third positions.
    /// </summary>
    private Connection GetConnection(ConnectionContext context, string descriptionTranslationKey, ConnectionAction[] actions)
    {
        var name = context.Translation["office365Calendar.name"];
        var description = context.Translation[descriptionTranslationKey];
        return new Connection(name, description, name, actions, Office365CalendarPlugin.IconName);
    }
}
