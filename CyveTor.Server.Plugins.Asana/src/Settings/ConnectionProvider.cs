/*
 * Builds the Asana entries the server shows for connections: the current user's connection, the
 * connection type offered for signing in, the onboarding help card and the administrator's
 * configuration entry. Each public method reads the context's app-settings snapshot and the
 * multitenancy flag, then takes labels from context.Translation and action URLs from
 * ConnectionUrls. Cloud mode is detected by the authentication type "OpenIdConnect". Readiness is
 * judged by IsConfigurationSet (a client secret is stored) or by IsConfigurationConfigured (in
 * cloud mode, an admin user is stored). Action lists are lazy iterators turned into arrays with
 * ToArray before GetConnection receives them.
 */
using System.Collections.Generic;
using System.Linq;
using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Asana.Settings;

public class ConnectionProvider(
        ConnectionUrls connectionUrls,
        IE ie,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor) :
    IConnectionProvider,
    IConnectionConfigurationProvider
{
    private readonly ConnectionUrls _connectionUrls = connectionUrls;
    private readonly IE _ie = ie;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
    
    /// <summary>
    /// Returns an empty array when the snapshot holds no Asana user, otherwise a single entry whose
    /// actions come from GetMyConnectionActions.
    /// </summary>
    public Connection[] GetConnections(ConnectionContext context)
    {
        var asanaUser = context.AppSettingsSnapshot.GetAsanaUser();

        if (asanaUser is null)
        {
            return [];
        }

        return
        [
            GetConnection(
                context,
                descriptionTranslationKey: "asana.descriptionIfConnected",
                actions: GetMyConnectionActions(context.Translation).ToArray())
        ];
    }

    /// <summary>
    /// Offers the Asana connection type only when the admin side is ready and the user has not
    /// connected yet; in every other case the array is empty rather than null, though the return
    /// type allows null.
    /// </summary>
    public ConnectionType[]? GetConnectionTypes(ConnectionContext context)
    {
        var appSettingsSnapshot = context.AppSettingsSnapshot;
        var isUserAuthenticated = appSettingsSnapshot.GetAsanaUser() is not null;
        // With multitenancy the admin side counts as ready once a client secret is stored; without
        // it, once the stored admin user has a refresh token that is non-null after ie.DOrNull.
        var isAdminAuthenticated = _multitenancySettings.Enabled
            ? IsConfigurationSet(appSettingsSnapshot)
            : appSettingsSnapshot.GetAsanaAdminUser(_ie)?.RefreshToken is not null;
        // Example: admin ready and user connected gives false || true, so nothing is offered;
        // admin ready and user not connected gives false || false, so one type is returned.
        if (isAdminAuthenticated is false || isUserAuthenticated)
        {
            return [];
        }

        // The connect action goes to the adminConnect API action under multitenancy, otherwise to
        // the OAuth URI.
        return
        [
            new ConnectionType(
                Name: context.Translation["asana.name"],
                Description: context.Translation["asana.description"],
                Action: new ConnectionAction(
                    name: context.Translation["asana.connect"],
                    url: _multitenancySettings.Enabled 
                        ? _connectionUrls.ApiAction("adminConnect")
                        : _connectionUrls.OAuthUri(), 
                    type: ConnectionActionType.Api),
                IconName: AsanaPlugin.IconName)
        ];
    }

    /// <summary>
    /// Checks the cases in order and returns the first that applies: hidden, already connected,
    /// connect, configure, or ask an administrator.
    /// </summary>
    public OnboardingConnection? GetHelpConnection(ConnectionContext context)
    {
        var appSettingsSnapshot = context.AppSettingsSnapshot;
        var isCloud = context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect";
        // In cloud mode the card is hidden entirely until a client secret is stored.
        if (isCloud && IsConfigurationSet(appSettingsSnapshot) is false)
        {
            return null;
        }

        // A connected user sees a disabled button labelled as connected.
        if (context.AppSettingsSnapshot.GetAsanaUser() is not null)
        {
            return CreateOnboardingConnection(
                disableButton: true,
                action: new ConnectionAction(
                    name: context.Translation["administration.plugins.connected"]),
                context);
        }

        // Multitenancy alone is enough to offer connecting here, even when
        // IsConfigurationConfigured is false; these URLs pass id: null explicitly, unlike
        // GetConnectionTypes.
        if (IsConfigurationConfigured(appSettingsSnapshot) || _multitenancySettings.Enabled)
        {
            return CreateOnboardingConnection(
                disableButton: false,
                action: new ConnectionAction(
                    name: context.Translation["asana.connect"],
                    url: _multitenancySettings.Enabled
                        ? _connectionUrls.ApiAction("adminConnect", id: null)
                        : _connectionUrls.OAuthUri(id: null),
                    type: ConnectionActionType.Api),
                context);
        }

        // Reached only when nothing is configured: users allowed to manage plugins get a configure
        // action, through the adminConnect API in cloud mode and through the configuration form
        // window otherwise.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins))
        {
            return CreateOnboardingConnection(
                disableButton: false,
                action: isCloud
                    ? new ConnectionAction(
                        name: context.Translation["asana.configure"],
                        url: _connectionUrls.ApiAction("adminConnect"),
                        type: ConnectionActionType.Api)
                    : new ConnectionAction(
                        name: context.Translation["asana.configure"],
                        url: _connectionUrls.ConnectionsConfigurationForm("configure"),
                        type: ConnectionActionType.ForegroundWindow),
                context);
        }

        // Everyone else gets a connect button with no URL, only a message asking them to contact
        // an administrator.
        return CreateOnboardingConnection(
            disableButton: false,
            action: new ConnectionAction(
                name: context.Translation["asana.connect"],
                messageQuestion: context.Translation["administration.plugins.contactAdministratorMessage"]),
            context);
    }

    /// <summary>
    /// Returns the administrator's configuration entry, or null under multitenancy, or in cloud
    /// mode before a client secret is stored.
    /// </summary>
    public Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        var isCloud = context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect";
        var isConfigurationSet = IsConfigurationSet(context.AppSettingsSnapshot);
        if (_multitenancySettings.Enabled || (isCloud && isConfigurationSet is false))
        {
            return null;
        }
        
        return GetConnection(
            context,
            descriptionTranslationKey: "asana.description",
            actions: CreateConfigurationActions(context, isCloud).ToArray());
    }

    /// <summary>
    /// Actions for a connected user: edit settings only under multitenancy, then disconnect in
    /// every case. GetValueOrDefault yields a null name for a missing key, where the indexer used
    /// elsewhere would throw KeyNotFoundException.
    /// </summary>
    private IEnumerable<ConnectionAction> GetMyConnectionActions(
        IReadOnlyDictionary<string, string> translation)
    {
        if (_multitenancySettings.Enabled)
        {
            yield return new ConnectionAction(
                name: translation.GetValueOrDefault("asana.editSettings"),
                url: _connectionUrls.MyConnectionsForm("settings"),
                type: ConnectionActionType.ForegroundWindow);
        }

        yield return new ConnectionAction(
            name: translation.GetValueOrDefault("asana.disconnect"),
            url: _connectionUrls.ApiAction("disconnect"),
            type: ConnectionActionType.Api);
    }
    
    /// <summary>
    /// A configured install gets edit settings, edit configuration outside cloud mode, and delete
    /// with a warning prompt; an unconfigured cloud install gets adminConnect; any other
    /// unconfigured install gets the configure form. Example: cloud mode with a stored secret but
    /// no admin user makes IsConfigurationConfigured false, so only adminConnect is yielded.
    /// </summary>
    private IEnumerable<ConnectionAction> CreateConfigurationActions(ConnectionContext context, bool isCloud)
    {
        if (IsConfigurationConfigured(context.AppSettingsSnapshot))
        {
            yield return new ConnectionAction(
                name: context.Translation["asana.editSettings"],
                url: _connectionUrls.ConnectionsConfigurationForm("settings"),
                type: ConnectionActionType.ForegroundWindow);

            // The configure form is offered only outside cloud mode.
            if (isCloud is false)
            {
                yield return new ConnectionAction(
                    name: context.Translation["asana.editConfiguration"],
                    url: _connectionUrls.ConnectionsConfigurationForm("configure"),
                    type: ConnectionActionType.ForegroundWindow);
            }

            yield return new ConnectionAction(
                name: context.Translation["asana.deleteConfiguration"],
                messageQuestion: context.Translation["asana.removeWarning"],
                url: _connectionUrls.ApiAction("remove"),
                type: ConnectionActionType.Api);
        }
        else if (isCloud)
        {
            yield return new ConnectionAction(
                name: context.Translation["asana.configure"],
                url: _connectionUrls.ApiAction("adminConnect"),
                type: ConnectionActionType.Api);
        }
        else
        {
            yield return new ConnectionAction(
               name: context.Translation["asana.configure"],
               url: _connectionUrls.ConnectionsConfigurationForm("configure"),
               type: ConnectionActionType.ForegroundWindow);
        }
    }

    /// <summary>
    /// In cloud mode, configured means an admin user is stored, whatever its tokens; otherwise it
    /// means a client secret is stored, as IsConfigurationSet checks.
    /// </summary>
    private bool IsConfigurationConfigured(IGlobalAppSettingsSnapshot snapshot)
    {
        if (snapshot.AuthenticationType() == "OpenIdConnect")
        {
            var adminUser = snapshot.GetAsanaAdminUser(_ie);
            return adminUser is not null;
        }

        return IsConfigurationSet(snapshot);
    }

    /// <summary>
    /// True only when a configuration exists and its ClientSecret is non-null after ie.DOrNull.
    /// </summary>
    private bool IsConfigurationSet(IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetAsanaConfiguration(_ie)?.ClientSecret is not null;

    /// <summary>
    /// Name and ConnectionType both use the "asana.name" translation; only the description key
    /// differs between callers.
    /// </summary>
    private Connection GetConnection(
        ConnectionContext context,
        string descriptionTranslationKey,
        ConnectionAction[] actions) =>
        new(
            Name: context.Translation["asana.name"],
            Description: context.Translation[descriptionTranslationKey],
            ConnectionType: context.Translation["asana.name"],
            Actions: actions,
            IconName: AsanaPlugin.IconName);
    
    /// <summary>
    /// Shared builder for every onboarding card; callers vary only the disabled flag and the
    /// action.
    /// </summary>
    private static OnboardingConnection CreateOnboardingConnection(
        bool disableButton,
        ConnectionAction action,
        ConnectionContext context) =>
            new(
                Id: AsanaPlugin.Id,
                Title: context.Translation["asana.name"], 
                Description: context.Translation["asana.onboardingDescription"],
                IsActionDisabled: disableButton,
                Action: action,
                IconName: AsanaPlugin.IconName);
}
