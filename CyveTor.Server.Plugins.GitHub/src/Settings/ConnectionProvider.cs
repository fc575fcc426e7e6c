/*
 * Builds the GitHub entries for the connections screens from the current settings snapshot: the
 * user's live connection, the connection type offered for connecting, an onboarding help entry and
 * the admin configuration entry. Each public method reads context.AppSettingsSnapshot and
 * context.Translation and keeps no state of its own. Whether GitHub counts as configured depends
 * on the authentication mode. Under OpenIdConnect it needs a stored admin user, and otherwise a
 * stored configuration with a client secret. With multitenancy enabled, connect actions go to the
 * adminConnect API action instead of the OAuth URI, and no configuration entry is returned.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.GitHub.Settings;

public class ConnectionProvider(ConnectionUrls connectionUrls, IE ie, IMultitenancySettings multitenancySettings, IAuthorizationTokenAccessor authorizationTokenAccessor) : IConnectionProvider, IConnectionConfigurationProvider
{
    /// <summary>
    /// Yields exactly one connection when a GitHub user is stored, and an empty array otherwise, so
    /// nothing is listed while disconnected.
    /// </summary>
    public Connection[] GetConnections(ConnectionContext context)
    {
        if (context.AppSettingsSnapshot.GetGitHubUser() == null)
        {
            return [];
        }

        Connection[] connections =
        [
            GetConnection(context, "gitHub.descriptionIfConnected",
                GetMyConnectionActions(context.Translation).ToArray())
        ];

        return connections;
    }

    /// <summary>
    /// Offers the connect type only while a configuration with a client secret exists and no user
    /// is connected yet; once a user is stored this returns empty, and GetConnections takes over.
    /// </summary>
    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        var settings = context.AppSettingsSnapshot;
        var userExists = settings.GetGitHubUser() != null;
        if (!IsConfigurationSet(settings) || userExists)
        {
            return [];
        }

        // Both branches use ConnectionActionType.Api; only the target changes with multitenancy.
        ConnectionType[] connectionTypes =
        [
            new(context.Translation["gitHub.name"], context.Translation["gitHub.description"],
                new ConnectionAction(context.Translation["gitHub.connect"],
                    multitenancySettings.Enabled
                        ? connectionUrls.ApiAction("adminConnect", null)
                        : connectionUrls.OAuthUri(),
                    ConnectionActionType.Api), GitHubPlugin.IconName)
        ];

        return connectionTypes;
    }

    /// <summary>
    /// The checks run in order and the first match wins: cloud without a configuration gives null,
    /// a connected user gives a disabled "connected" entry, configured or multitenant gives
    /// connect, a ManagePlugins caller gives configure, and anyone else gets a
    /// contact-administrator message.
    /// </summary>
    public OnboardingConnection? GetHelpConnection(ConnectionContext context)
    {
        var settings = context.AppSettingsSnapshot;

        var isCloud = settings.AuthenticationType() == "OpenIdConnect";

        if (isCloud && !IsConfigurationSet(settings))
        {
            return null;
        }

        // Checked before the configured case, so a connected user always sees the disabled button
        // even when configuration also exists.
        if (context.AppSettingsSnapshot.GetGitHubUser() != null)
        {
            return CreatePluginOnboardingConnection(true,
                new ConnectionAction(context.Translation["administration.plugins.connected"],
                    null,
                    null));
        }

        // Under multitenancy connect is offered even when IsConfigurationConfigured is false.
        if (IsConfigurationConfigured(settings) || multitenancySettings.Enabled)
        {
            return CreatePluginOnboardingConnection(false,
                new ConnectionAction(context.Translation["gitHub.connect"],
                    multitenancySettings.Enabled
                        ? connectionUrls.ApiAction("adminConnect", null)
                        : connectionUrls.OAuthUri(),
                    ConnectionActionType.Api));
        }

        // Only callers allowed ManagePlugins may configure. OpenIdConnect uses the API,
        // other modes use a form.
        if (authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins))
        {
            return CreatePluginOnboardingConnection(false,
                isCloud
                    ? new ConnectionAction(context.Translation["gitHub.configure"],
                        connectionUrls.ApiAction("adminConnect", null),
                        ConnectionActionType.Api)
                    : new ConnectionAction(context.Translation["gitHub.configure"],
                        connectionUrls.ConnectionsConfigurationForm(
                            "configure", null),
                        ConnectionActionType.Form));
        }

        // The fallback action carries no URL or type, only the message, so the user cannot act on
        // it.
        return CreatePluginOnboardingConnection(false,
            new ConnectionAction(context.Translation["gitHub.connect"],
                null,
                null,
                context.Translation["administration.plugins.contactAdministratorMessage"]));

        // The local function captures context, so every onboarding entry shares the same id, name,
        // description and icon.
        OnboardingConnection CreatePluginOnboardingConnection(bool disableButton,
            ConnectionAction action) =>
            new(GitHubPlugin.Id, context.Translation["gitHub.name"],
                context.Translation["gitHub.onboardingDescription"],
                disableButton, action, GitHubPlugin.IconName);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this returns null under multitenancy in any mode,
    /// or under OpenIdConnect when no configuration with a client secret is stored.
    /// </summary>
    public Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        var isCloud = context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect";
        var isConfigurationSet = IsConfigurationSet(context.AppSettingsSnapshot);
        if (multitenancySettings.Enabled || isCloud && !isConfigurationSet)
        {
            return null;
        }

        Connection connection = GetConnection(context, "gitHub.description",
            [.. CreateConfigurationActions(context, isCloud)]);
        return connection;
    }

    /// <summary>
    /// A lazy sequence materialized by ToArray in GetConnections; under multitenancy an
    /// edit-settings form comes before disconnect, so a tenant sees two actions and otherwise one.
    /// GetValueOrDefault gives a null label for a missing key instead of an indexer lookup.
    /// </summary>
    private IEnumerable<ConnectionAction> GetMyConnectionActions(IReadOnlyDictionary<string, string> translation)
    {
        if (multitenancySettings.Enabled)
        {
            yield return new(
                translation.GetValueOrDefault("gitHub.editSettings"),
                connectionUrls.MyConnectionsForm("settings"), ConnectionActionType.Form);
        }


        yield return new(
            translation.GetValueOrDefault("gitHub.disconnect"),
            connectionUrls.ApiAction("disconnect"), ConnectionActionType.Api);
    }

    /// <summary>
    /// Example: a configured non-cloud setup yields edit settings, edit configuration and delete
    /// (three actions), a configured cloud setup drops edit configuration (two), and an
    /// unconfigured one yields a single configure action via API in cloud mode or via form
    /// otherwise.
    /// </summary>
    private IEnumerable<ConnectionAction> CreateConfigurationActions(ConnectionContext context, bool isCloud)
    {
        if (IsConfigurationConfigured(context.AppSettingsSnapshot))
        {
            yield return new(context.Translation["gitHub.editSettings"],
                connectionUrls.ConnectionsConfigurationForm("settings"), ConnectionActionType.Form);

            if (!isCloud)
            {
                yield return new(context.Translation["gitHub.editConfiguration"],
                    connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.Form);
            }

            yield return new(context.Translation["gitHub.deleteConfiguration"],
                connectionUrls.ApiAction("remove"), ConnectionActionType.Api,
                context.Translation["gitHub.removeWarning"]);
        }
        else if (isCloud)
        {
            yield return new(context.Translation["gitHub.configure"],
                connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Api);
        }
        else
        {
            yield return new(context.Translation["gitHub.configure"],
                connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.Form);
        }
    }

    /// <summary>
    /// Under OpenIdConnect a stored admin user is required; in other modes this is the same test as
    /// IsConfigurationSet.
    /// </summary>
    private bool IsConfigurationConfigured(IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.AuthenticationType() == "OpenIdConnect"
            ? snapshot.GetGitHubAdminUser(ie) != null
            : IsConfigurationSet(snapshot);

    /// <summary>
    /// True only when a configuration is stored and its ClientSecret, as returned by
    /// GetGitHubConfiguration, is non-null.
    /// </summary>
    private bool IsConfigurationSet(IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetGitHubConfiguration(ie) is { ClientSecret: not null };

    /// <summary>
    /// gitHub.name fills both the first and the third argument; only the description key varies per
    /// caller.
    /// </summary>
    private Connection GetConnection(ConnectionContext context, string descriptionTranslationKey,
        ConnectionAction[] actions) =>
        new(context.Translation["gitHub.name"], context.Translation[descriptionTranslationKey],
            context.Translation["gitHub.name"], actions, GitHubPlugin.IconName);
}
