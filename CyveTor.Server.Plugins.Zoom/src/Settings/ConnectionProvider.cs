/*
 * Decides what the host's connections UI shows for the integration, using the settings snapshot,
 * timelines, translations and the caller's permissions. Every method tests configuration the same
 * way: settings exist and both client id and secret are non-null. Connection state comes from
 * IsConnected, which compares the stored timeline key with the context's timelines. When that
 * timeline is gone, IsConnected starts a background data cleanup. Action URLs come from
 * ConnectionUrls under names matching the controller's endpoints, such as disconnect and remove.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Timelines;

namespace CyveTor.Server.Plugins.Zoom.Settings;

public class ConnectionProvider : IConnectionProvider, IConnectionConfigurationProvider
{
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

	/// <summary>
	/// Returns a single connection with a disconnect action while connected, or an empty array
	/// otherwise; the connection check may start data cleanup as a side effect.
	/// </summary>
	public Connection[] GetConnections(ConnectionContext context)
	{
		if (!IsConnected(context))
		{
			return Array.Empty<Connection>();
		}
		return new Connection[1] { GetConnection(context, "zoom.descriptionIfConnected", new ConnectionAction[1] { new ConnectionAction(context.Translation.GetValueOrDefault("zoom.disconnect"), _connectionUrls.ApiAction("disconnect"), ConnectionActionType.SubmitForm) }) };
	}

	/// <summary>
	/// Offers the connect option only when the instance is configured and not yet connected. For
	/// example, with a saved secret but a null client id, nothing is offered.
	/// </summary>
	public ConnectionType[] GetConnectionTypes(ConnectionContext context)
	{
		Configuration zoomConfiguration = context.AppSettingsSnapshot.GetZoomConfiguration(_ie);
		bool isConfigured = zoomConfiguration != null && zoomConfiguration.ClientId != null && zoomConfiguration.ClientSecret != null;
		if (IsConnected(context) || !isConfigured)
		{
			return Array.Empty<ConnectionType>();
		}
		return new ConnectionType[1] { new ConnectionType(context.Translation["zoom.name"], context.Translation["zoom.description"], new ConnectionAction(context.Translation.GetValueOrDefault("zoom.connect"), _connectionUrls.OAuthUri(), ConnectionActionType.SubmitForm), "zoom.svg") };
	}

	/// <summary>
	/// Picks the onboarding card in priority order: none under OpenIdConnect without credentials,
	/// then a disabled "connected" button whenever a timeline key is stored, then connect when
	/// configured, then configure for users who may manage plugins, and otherwise a message to
	/// contact the administrator.
	/// </summary>
	public OnboardingConnection? GetHelpConnection(ConnectionContext context)
	{
		IGlobalAppSettingsSnapshot appSettingsSnapshot = context.AppSettingsSnapshot;
		bool isOpenIdConnect = GlobalAppSettingsExtensions.AuthenticationType(appSettingsSnapshot) == "OpenIdConnect";
		Configuration zoomConfiguration = appSettingsSnapshot.GetZoomConfiguration(_ie);
		bool isConfigured = zoomConfiguration != null && zoomConfiguration.ClientId != null && zoomConfiguration.ClientSecret != null;
		if (isOpenIdConnect && !isConfigured)
		{
			return null;
		}
		// Only the presence of the key counts here; unlike IsConnected, the timeline list is not
		// consulted and no cleanup starts.
		if (appSettingsSnapshot.GetZoomTimelineKey() != null)
		{
			return GetOnboardingConnection(context, disableButton: true, new ConnectionAction(context.Translation["administration.plugins.connected"]));
		}
		if (isConfigured)
		{
			return GetOnboardingConnection(context, disableButton: false, new ConnectionAction(context.Translation["zoom.connect"], _connectionUrls.OAuthUri(), ConnectionActionType.SubmitForm));
		}
		if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins))
		{
			return GetOnboardingConnection(context, disableButton: false, isOpenIdConnect ? new ConnectionAction(context.Translation["zoom.configure"], _connectionUrls.ApiAction("adminConnect"), ConnectionActionType.SubmitForm) : new ConnectionAction(context.Translation["zoom.configure"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.OpenForm));
		}
		// This action carries no URL and no type, only the contact message.
		return GetOnboardingConnection(context, disableButton: false, new ConnectionAction(context.Translation["zoom.connect"], null, null, context.Translation["administration.plugins.contactAdministratorMessage"]));
	}

	/// <summary>
	/// Returns null under OpenIdConnect; otherwise a card whose actions depend on whether
	/// credentials are saved.
	/// </summary>
	public Connection? GetConnectionConfiguration(ConnectionContext context)
	{
		if (GlobalAppSettingsExtensions.AuthenticationType(context.AppSettingsSnapshot) == "OpenIdConnect")
		{
			return null;
		}
		Configuration zoomConfiguration = context.AppSettingsSnapshot.GetZoomConfiguration(_ie);
		bool isConfigured = zoomConfiguration != null && zoomConfiguration.ClientId != null && zoomConfiguration.ClientSecret != null;
		ConnectionAction[] actions = CreateConfigurationActions(isConfigured, context);
		return GetConnection(context, "zoom.description", actions);
	}

	/// <summary>
	/// Treats the plugin as connected only when a timeline key is stored and exactly one context
	/// timeline has that key. A null timeline list counts as no match, and SingleOrDefault throws
	/// if several timelines share the key.
	/// </summary>
	private bool IsConnected(ConnectionContext context)
	{
		IGlobalAppSettingsSnapshot appSettingsSnapshot = context.AppSettingsSnapshot;
		IReadOnlyList<SettingsScope> scopes = appSettingsSnapshot.Scopes;
		string zoomTimelineKey = appSettingsSnapshot.GetZoomTimelineKey();
		if (zoomTimelineKey == null)
		{
			return false;
		}
		// Example: key "k1" is stored but no timeline with "k1" is present, so
		// DeletePluginDataAsync is started for these scopes without being awaited, and false is
		// returned.
		if (context.Timelines?.SingleOrDefault(x => x.TimelineKey == zoomTimelineKey) == null)
		{
			_garbageCollector.DeletePluginDataAsync(scopes).Forget();
			return false;
		}
		return true;
	}

	/// <summary>
	/// An unconfigured instance gets one configure action. A configured one gets edit, which opens
	/// the same form, and delete, which submits to the remove endpoint with the removeWarning text
	/// attached.
	/// </summary>
	private ConnectionAction[] CreateConfigurationActions(bool isConfigured, ConnectionContext context)
	{
		if (!isConfigured)
		{
			return new ConnectionAction[1] { new ConnectionAction(context.Translation["zoom.configure"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.OpenForm) };
		}
		return new ConnectionAction[2]
		{
			new ConnectionAction(context.Translation["edit"], _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.OpenForm),
			new ConnectionAction(context.Translation["zoom.deleteConfiguration"], _connectionUrls.ApiAction("remove"), ConnectionActionType.SubmitForm, context.Translation["zoom.removeWarning"])
		};
	}

	private Connection GetConnection(ConnectionContext context, string descriptionTranslationKey, ConnectionAction[] actions)
	{
		// The name translation fills both the first and the third argument.
		return new Connection(context.Translation["zoom.name"], context.Translation[descriptionTranslationKey], context.Translation["zoom.name"], actions, "zoom.svg");
	}

	private static OnboardingConnection GetOnboardingConnection(ConnectionContext context, bool disableButton, ConnectionAction action)
	{
		// The id literal equals ZoomPlugin.Id.
		return new OnboardingConnection("CyveTor.Server.Zoom", context.Translation["zoom.name"], context.Translation["zoom.onboardingDescription"], disableButton, action, "zoom.svg");
	}
}
