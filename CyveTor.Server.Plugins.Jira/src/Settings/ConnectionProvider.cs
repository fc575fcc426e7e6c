/*
 * Decides which Jira entries the connections and onboarding screens show and which actions each
 * one offers. Every decision comes from the context's settings snapshot, read through the
 * SettingsExtensions getters. A stored Jira user means connected, and a configuration with a
 * client secret means configured, though on some paths an admin user counts instead. The
 * multitenancy flag and an "OpenIdConnect" authentication type, treated as cloud, then choose the
 * branch. Action targets come from ConnectionUrls and labels from the context's translation
 * dictionary, and nothing is kept between calls, so each result reflects only the snapshot passed
 * in.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Jira.Settings
{
    /// <summary>
    /// The fields hold only the injected dependencies and nothing is cached, so calls made with
    /// different contexts do not affect one another.
    /// </summary>
    public class ConnectionProvider(
        ConnectionUrls connectionUrls,
        IE ie,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor) : IConnectionProvider, IConnectionConfigurationProvider
    {
        private readonly ConnectionUrls _connectionUrls = connectionUrls;
        /// <summary>
        /// Handed to GetJiraUser, GetJiraAdminUser and GetJiraConfiguration, which run the stored
        /// refresh token or client secret through it before returning the record.
        /// </summary>
        private readonly IE _ie = ie;
        /// <summary>
        /// When Enabled, connecting goes through the "adminConnect" API action instead of the OAuth
        /// URI, the user's own connection gains settings and sync actions, and
        /// GetConnectionConfiguration returns null.
        /// </summary>
        private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;

        /// <summary>
        /// Returns an empty array when no Jira user is stored; otherwise it returns exactly one
        /// connection, described with "jira.descriptionIfConnected", whose actions depend on
        /// multitenancy and the sync flag.
        /// </summary>
        public Connection[] GetConnections(ConnectionContext context)
        {
            if (context.AppSettingsSnapshot.GetJiraUser(_ie) is null)
            {
                return [];
            }

            // Missing Jira settings count as sync turned off.
            var syncToJira = context.AppSettingsSnapshot.GetJiraSettings()?.SyncToJira ?? false;

            return new[]
                {
                    GetConnection(
                        context,
                        "jira.descriptionIfConnected",
                        GetMyConnectionActions(context.Translation, syncToJira).ToArray()
                    )
                }
                .ToArray();
        }

        /// <summary>
        /// Offers the Jira connection type only while Jira is configured and not yet connected, so
        /// the entry disappears once a user has connected.
        /// </summary>
        public ConnectionType[] GetConnectionTypes(ConnectionContext context)
        {
            var appSettingsSnapshot = context.AppSettingsSnapshot;
            // Multitenant installs need a stored client secret; other installs need an admin user
            // whose refresh token is non-null. Example: a non-multitenant install with an admin
            // user whose RefreshToken is null gives false, and the method returns an empty array.
            var isConfigurationSet = _multitenancySettings.Enabled
                ? IsConfigurationSet(appSettingsSnapshot)
                : appSettingsSnapshot.GetJiraAdminUser(_ie) is { RefreshToken: not null };
            var isConnected = appSettingsSnapshot.GetJiraUser(_ie) is not null;
            if (!isConfigurationSet || isConnected)
            {
                return [];
            }

            return new[]
            {
                new ConnectionType(
                    context.Translation["jira.name"],
                    context.Translation["jira.description"],
                    new ConnectionAction(
                        context.Translation["jira.connect"],
                        _multitenancySettings.Enabled
                            ? _connectionUrls.ApiAction("adminConnect")
                            : _connectionUrls.OAuthUri(),
                        ConnectionActionType.OpenNewTab
                    ),
                    JiraPlugin.IconName
                )
            };
        }

        /// <summary>
        /// Checks the cases in order and returns at the first one that matches, so an earlier case
        /// hides all the later ones.
        /// </summary>
        public OnboardingConnection? GetHelpConnection(ConnectionContext context)
        {
            var snapshot = context.AppSettingsSnapshot;
            // The "OpenIdConnect" authentication type is what this class treats as cloud.
            var isCloud = snapshot.AuthenticationType() == "OpenIdConnect";
            var isConfigurationSet = IsConfigurationSet(snapshot);
            // On cloud without a client secret there is no onboarding card at all.
            if (isCloud && !isConfigurationSet)
            {
                return null;
            }

            // A connected user gets a disabled button labelled as connected, with no URL.
            if (context.AppSettingsSnapshot.GetJiraUser(_ie) is not null)
            {
                return Create(
                    true,
                    new ConnectionAction(
                        context.Translation["administration.plugins.connected"]
                    )
                );
            }

            // A configured setup (an admin user on cloud, a client secret elsewhere) or any
            // multitenant install lets the user connect directly.
            if (IsConfigurationConfigured(snapshot) || _multitenancySettings.Enabled)
            {
                return Create(
                    false,
                    new ConnectionAction(
                        context.Translation["jira.connect"],
                        _multitenancySettings.Enabled
                            ? _connectionUrls.ApiAction("adminConnect")
                            : _connectionUrls.OAuthUri(),
                        ConnectionActionType.OpenNewTab
                    )
                );
            }

            // Reached only when nothing is configured: users allowed to manage plugins get a
            // configure action, which on cloud opens "adminConnect" in a new tab and otherwise
            // opens the configuration form.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins) ||
                _multitenancySettings.Enabled)
            {
                return Create(
                    false,
                    isCloud
                        ? new ConnectionAction(
                            _multitenancySettings.Enabled
                                ? context.Translation["jira.connect"]
                                : context.Translation["jira.configure"],
                            _connectionUrls.ApiAction("adminConnect"),
                            ConnectionActionType.OpenNewTab
                        )
                        : new ConnectionAction(
                            context.Translation["jira.configure"],
                            _connectionUrls.ConnectionsConfigurationForm("configure"),
                            ConnectionActionType.OpenForm
                        )
                );
            }

            // Anyone else gets a connect button that carries a message asking them to contact an
            // administrator.
            return Create(
                false,
                new ConnectionAction(
                    context.Translation["jira.connect"],
                    messageQuestion: context.Translation["administration.plugins.contactAdministratorMessage"]
                )
            );

            // Local function that captures context; disableButton is true only in the
            // already-connected case.
            OnboardingConnection Create(bool disableButton, ConnectionAction action)
            {
                return new OnboardingConnection(
                    JiraPlugin.Id,
                    context.Translation["jira.name"],
                    context.Translation["jira.onboardingDescription"],
                    disableButton,
                    action,
                    JiraPlugin.IconName
                );
            }
        }

        /// <summary>
        /// Returns null in multitenant mode or on cloud without a client secret; otherwise returns
        /// the admin configuration panel, with its actions built by CreateConfigurationActions.
        /// </summary>
        public Connection? GetConnectionConfiguration(ConnectionContext context)
        {
            var snapshot = context.AppSettingsSnapshot;
            var isCloud = snapshot.AuthenticationType() == "OpenIdConnect";
            var isConfigurationSet = IsConfigurationSet(snapshot);
            if (_multitenancySettings.Enabled || (isCloud && !isConfigurationSet))
            {
                return null;
            }

            return GetConnection(
                context,
                "jira.description",
                CreateConfigurationActions(context, isCloud).ToArray()
            );
        }

        /// <summary>
        /// In multitenant mode, "sync now" and "sync report" appear only when syncToJira is true,
        /// with "edit settings" between them; "disconnect" is always last. Example: multitenant
        /// with sync on yields four actions, while non-multitenant yields only "disconnect".
        /// </summary>
        private IEnumerable<ConnectionAction> GetMyConnectionActions(
            IReadOnlyDictionary<string, string> translation,
            bool syncToJira
        )
        {
            if (_multitenancySettings.Enabled)
            {
                if (syncToJira)
                {
                    yield return new ConnectionAction(
                        translation.GetValueOrDefault("jira.syncNow"),
                        _connectionUrls.ApiAction("sync"),
                        ConnectionActionType.OpenNewTab
                    );
                }

                yield return new ConnectionAction(
                    translation.GetValueOrDefault("jira.editSettings"),
                    _connectionUrls.MyConnectionsForm("settings"),
                    ConnectionActionType.OpenForm
                );

                if (syncToJira)
                {
                    yield return new ConnectionAction(
                        translation.GetValueOrDefault("jira.syncReport"),
                        _connectionUrls.SyncReports(),
                        ConnectionActionType.OpenForm
                    );
                }
            }

            yield return new ConnectionAction(
                translation.GetValueOrDefault("jira.disconnect"),
                _connectionUrls.ApiAction("disconnect"),
                ConnectionActionType.OpenNewTab
            );
        }

        /// <summary>
        /// On cloud, any stored admin user counts, even one without a refresh token, which differs
        /// from the check in GetConnectionTypes; other installs need a client secret through
        /// IsConfigurationSet.
        /// </summary>
        private bool IsConfigurationConfigured(IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.AuthenticationType() == "OpenIdConnect"
                ? snapshot.GetJiraAdminUser(_ie) is not null
                : IsConfigurationSet(snapshot);
        }

        /// <summary>
        /// When configured, yields an optional "sync now", "edit settings", "edit configuration"
        /// (not on cloud), an optional "sync report", then "delete". When unconfigured, yields a
        /// single configure action, through "adminConnect" on cloud or the configuration form
        /// elsewhere. Example: configured, not cloud, sync off gives "edit settings", "edit
        /// configuration" and "delete".
        /// </summary>
        private IEnumerable<ConnectionAction> CreateConfigurationActions(
            ConnectionContext context,
            bool isCloud
        )
        {
            var isConfigurationSet = IsConfigurationConfigured(context.AppSettingsSnapshot);
            // Same default as in GetConnections: missing settings mean no sync actions.
            var syncToJira = context.AppSettingsSnapshot.GetJiraSettings()?.SyncToJira ?? false;
            if (isConfigurationSet)
            {
                if (syncToJira)
                {
                    yield return new ConnectionAction(
                        context.Translation.GetValueOrDefault("jira.syncNow"),
                        _connectionUrls.ApiAction("sync"),
                        ConnectionActionType.OpenNewTab
                    );
                }

                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("jira.editSettings"),
                    _connectionUrls.ConnectionsConfigurationForm("settings"),
                    ConnectionActionType.OpenForm
                );
                if (!isCloud)
                {
                    yield return new ConnectionAction(
                        context.Translation.GetValueOrDefault("jira.editConfiguration"),
                        _connectionUrls.ConnectionsConfigurationForm("configure"),
                        ConnectionActionType.OpenForm
                    );
                }

                if (syncToJira)
                {
                    yield return new ConnectionAction(
                        context.Translation.GetValueOrDefault("jira.syncReport"),
                        _connectionUrls.SyncReports(),
                        ConnectionActionType.OpenForm
                    );
                }

                // The only action here that also passes the "jira.removeWarning" text.
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("jira.deleteConfiguration"),
                    _connectionUrls.ApiAction("remove"),
                    ConnectionActionType.OpenNewTab,
                    context.Translation.GetValueOrDefault("jira.removeWarning")
                );
            }
            else if (isCloud)
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("jira.configure"),
                    _connectionUrls.ApiAction("adminConnect"),
                    ConnectionActionType.OpenNewTab
                );
            }
            else
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("jira.configure"),
                    _connectionUrls.ConnectionsConfigurationForm("configure"),
                    ConnectionActionType.OpenForm
                );
            }
        }

        /// <summary>
        /// A stored configuration whose ClientSecret is null, as returned by GetJiraConfiguration,
        /// counts as not set, the same as having no configuration at all.
        /// </summary>
        private bool IsConfigurationSet(IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.GetJiraConfiguration(_ie) is { ClientSecret: not null };
        }

        /// <summary>
        /// "jira.name" fills both the first and third Connection arguments, and the keys are looked
        /// up with the indexer, unlike the GetValueOrDefault lookups in the action builders.
        /// </summary>
        private Connection GetConnection(
            ConnectionContext context,
            string descriptionTranslationKey,
            ConnectionAction[] actions
        )
        {
            return new Connection(
                context.Translation["jira.name"],
                context.Translation[descriptionTranslationKey],
                context.Translation["jira.name"],
                actions,
                JiraPlugin.IconName
            );
        }
    }
}
