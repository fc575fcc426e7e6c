/*
 * Builds the ConnectWise entries the host shows on connection pages: a user's own connection, the
 * connection types they can add, an onboarding card and the admin configuration panel. Behaviour
 * forks on multitenancy. With it on, each tenant configures through the my-connections form and
 * the admin panel is hidden. With it off, an administrator configures through the connections
 * configuration form. Each public method reads the settings snapshot from the passed context and
 * uses IsConfigurationConfigured to tell whether keys are stored. Action lists come from lazy
 * iterators and are materialised with ToArray before being put into a Connection.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.AspNetCore.Http;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public class ConnectionProvider : IConnectionProvider, IConnectionConfigurationProvider
{
    private readonly ConnectionUrls _connectionUrls;
    /// <summary>
    /// Passed to GetConnectWiseConfiguration whenever stored keys are read.
    /// </summary>
    private readonly IE _ie;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ConnectionProvider(ConnectionUrls connectionUrls, IE ie, IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _connectionUrls = connectionUrls;
        _ie = ie;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <summary>
    /// Returns an empty array when nothing is set up, otherwise a single connection whose actions
    /// come from GetMyConnectionActions.
    /// </summary>
    public Oblatix.CyveTor.Server.Plugins.Connections.Connection[] GetConnections(ConnectionContext context)
    {
        var appSettingsSnapshot = context.AppSettingsSnapshot;
        var isConfigured = IsConfigurationConfigured(appSettingsSnapshot);
        // "Not set up" means no stored keys under multitenancy, or no linked ConnectWise user
        // without it. Example: with multitenancy off and a user present, one connection is
        // returned, but GetMyConnectionActions yields nothing in that mode, so its action list is
        // empty.
        if ((_multitenancySettings.Enabled && !isConfigured)
            || (!_multitenancySettings.Enabled && appSettingsSnapshot.GetConnectWiseUser() == null)
        )
        {
            return Array.Empty<Oblatix.CyveTor.Server.Plugins.Connections.Connection>();
        }

        // A missing settings record counts as sync disabled.
        var syncToConnectWise = context.AppSettingsSnapshot.GetConnectWiseSettings()?.SyncToConnectWise ?? false;
        return new[]
        {
            GetConnection(context, "connectWise.descriptionIfConnected",
                GetMyConnectionActions(context.Translation, syncToConnectWise).ToArray())
        };
    }

    /// <summary>
    /// Offers the add-connection type only when multitenancy is on and no keys are stored yet; once
    /// configured, or in single-tenant mode, the list is empty.
    /// </summary>
    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        if (IsConfigurationConfigured(context.AppSettingsSnapshot) || !_multitenancySettings.Enabled)
        {
            return Array.Empty<ConnectionType>();
        }

        return new[]
        {
            new ConnectionType(Name: context.Translation["connectWise.name"],
                Description: context.Translation["connectWise.description"],
                new ConnectionAction(name: context.Translation["connectWise.connect"],
                    url: _connectionUrls.MyConnectionsForm("configure"),
                    type: ConnectionActionType.StandardPost),
                IconName: ConnectWisePlugin.IconName)
        };
    }

    /// <summary>
    /// Picks the onboarding card by precedence. A linked ConnectWise user gets a disabled
    /// "connected" button. Stored keys without a user get a toast asking to contact an
    /// administrator. Otherwise, plugin managers, or anyone under multitenancy, get a form link.
    /// Everyone else gets the same toast.
    /// </summary>
    public OnboardingConnection? GetHelpConnection(ConnectionContext context)
    {
        var appSettingsSnapshot = context.AppSettingsSnapshot;
        if (appSettingsSnapshot.GetConnectWiseUser() != null)
        {
            return CreateOnboardingConnection(context, disableButton: true,
                new ConnectionAction(name: context.Translation["administration.plugins.connected"]));
        }

        if (IsConfigurationConfigured(appSettingsSnapshot))
        {
            return CreateOnboardingConnection(context, disableButton: false,
                new ConnectionAction(name: context.Translation["connectWise.connect"],
                    toastMessage: context.Translation["administration.plugins.contactAdministratorMessage"]));
        }

        // The form target follows the mode: tenants use the my-connections form, and single-tenant
        // administrators use the connections configuration form.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins) || _multitenancySettings.Enabled)
        {
            return CreateOnboardingConnection(context, disableButton: false,
                new ConnectionAction(
                    name: _multitenancySettings.Enabled
                        ? context.Translation["connectWise.connect"]
                        : context.Translation["connectWise.configure"],
                    url: _multitenancySettings.Enabled
                        ? _connectionUrls.MyConnectionsForm("configure")
                        : _connectionUrls.ConnectionsConfigurationForm("configure"),
                    type: ConnectionActionType.StandardPost));
        }

        return CreateOnboardingConnection(context, disableButton: false,
            new ConnectionAction(name: context.Translation["connectWise.connect"],
                toastMessage: context.Translation["administration.plugins.contactAdministratorMessage"]));
    }

    /// <summary>
    /// Admin configuration panel; returns null under multitenancy, where each tenant configures its
    /// own connection instead.
    /// </summary>
    public Oblatix.CyveTor.Server.Plugins.Connections.Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        var configurationConfigured = IsConfigurationConfigured(context.AppSettingsSnapshot);
        var syncToConnectWise = context.AppSettingsSnapshot.GetConnectWiseSettings()?.SyncToConnectWise ?? false;

        return _multitenancySettings.Enabled
            ? null
            : GetConnection(context, "connectWise.description",
                CreateConfigurationActions(configurationConfigured, syncToConnectWise, context.Translation).ToArray());
    }

    /// <summary>
    /// Counts as configured only when a configuration exists with both keys non-null; CompanyId and
    /// ServerLocation are not checked, and an empty-string key still passes.
    /// </summary>
    private bool IsConfigurationConfigured(IGlobalAppSettingsSnapshot snapshot)
    {
        var configuration = snapshot.GetConnectWiseConfiguration(_ie);
        return configuration is { PrivateKey: not null, PublicKey: not null };
    }

    /// <summary>
    /// Yields nothing unless multitenancy is enabled. With sync on, the order is sync now, edit
    /// settings, edit configuration, sync report, disconnect; with sync off, the two sync actions
    /// are dropped.
    /// </summary>
    private IEnumerable<ConnectionAction> GetMyConnectionActions(
        IReadOnlyDictionary<string, string> translation,
        bool syncToConnectWise)
    {
        if (_multitenancySettings.Enabled)
        {
            if (syncToConnectWise)
            {
                // GetValueOrDefault gives null for a missing key, and the null-forgiving operator
                // only silences the compiler warning, so the name can still be null at runtime.
                yield return new ConnectionAction(translation.GetValueOrDefault("connectWise.syncNow")!,
                    _connectionUrls.ApiAction("sync"), ConnectionActionType.Javascript);
            }

            yield return new ConnectionAction(translation.GetValueOrDefault("connectWise.editSettings")!,
                _connectionUrls.MyConnectionsForm("settings"), ConnectionActionType.StandardPost);
            yield return new ConnectionAction(name: translation.GetValueOrDefault("connectWise.editConfiguration")!,
                url: _connectionUrls.MyConnectionsForm("configure"), type: ConnectionActionType.StandardPost);

            if (syncToConnectWise)
            {
                yield return new ConnectionAction(
                    name: translation.GetValueOrDefault("connectWise.syncReport")!,
                    url: _connectionUrls.SyncReports(), type: ConnectionActionType.StandardPost);
            }

            yield return new ConnectionAction(translation.GetValueOrDefault("connectWise.disconnect")!,
                _connectionUrls.ApiAction("disconnect"), ConnectionActionType.Javascript);
        }
    }

    /// <summary>
    /// Single-tenant counterpart that uses the configuration form URLs. When unconfigured it yields
    /// a lone configure action; otherwise it follows the tenant ordering but ends with a delete
    /// action.
    /// </summary>
    private IEnumerable<ConnectionAction> CreateConfigurationActions(
        bool isConfigured,
        bool syncToConnectWise,
        IReadOnlyDictionary<string, string> translation)
    {
        if (isConfigured)
        {
            if (syncToConnectWise)
            {
                yield return new ConnectionAction(
                    name: translation.GetValueOrDefault("connectWise.syncNow")!,
                    url: _connectionUrls.ApiAction("sync"), type: ConnectionActionType.Javascript);
            }

            yield return new ConnectionAction(
                name: translation.GetValueOrDefault("connectWise.editSettings")!,
                url: _connectionUrls.ConnectionsConfigurationForm("settings"), type: ConnectionActionType.StandardPost);
            yield return new ConnectionAction(
                name: translation.GetValueOrDefault("connectWise.editConfiguration")!,
                url: _connectionUrls.ConnectionsConfigurationForm("configure"), type: ConnectionActionType.StandardPost);

            if (syncToConnectWise)
            {
                yield return new ConnectionAction(
                    name: translation.GetValueOrDefault("connectWise.syncReport")!,
                    url: _connectionUrls.SyncReports(), type: ConnectionActionType.StandardPost);
            }

            // The fourth argument carries the removeWarning translation, which the tenant
            // disconnect action does not pass.
            yield return new ConnectionAction(
                name: translation.GetValueOrDefault("connectWise.deleteConfiguration")!, _connectionUrls.ApiAction("remove"),
                ConnectionActionType.Javascript, translation.GetValueOrDefault("connectWise.removeWarning"));
        }
        else
        {
            yield return new ConnectionAction(name: translation.GetValueOrDefault("connectWise.configure")!,
                url: _connectionUrls.ConnectionsConfigurationForm("configure"), type: ConnectionActionType.StandardPost);
        }
    }

    /// <summary>
    /// Wraps the actions in a Connection whose first and third arguments both use the
    /// connectWise.name translation, with the plugin icon.
    /// </summary>
    private Oblatix.CyveTor.Server.Plugins.Connections.Connection GetConnection(
        ConnectionContext context,
        string descriptionTranslationKey,
        ConnectionAction[] actions
    )
    {
        return new Oblatix.CyveTor.Server.Plugins.Connections.Connection(context.Translation["connectWise.name"],
            context.Translation[descriptionTranslationKey], context.Translation["connectWise.name"], actions,
            ConnectWisePlugin.IconName);
    }

    /// <summary>
    /// Every onboarding card shares the plugin id, name, onboarding description and icon; only the
    /// button state and action differ.
    /// </summary>
    private static OnboardingConnection CreateOnboardingConnection(ConnectionContext context, bool disableButton,
        ConnectionAction action)
        => new(Id: ConnectWisePlugin.Id,
            Title: context.Translation["connectWise.name"],
            Description: context.Translation["connectWise.onboardingDescription"],
            disableButton,
            action,
            ConnectWisePlugin.IconName);
}
