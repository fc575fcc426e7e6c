/*
 * Builds what the connections UI shows for this integration: the user's own connection, the offer
 * to connect, an onboarding card and the administrator's configuration entry. Each method reads
 * the context's settings snapshot through the SettingsExtensions getters. A non-null user token
 * counts as connected, and a configuration with a non-null ApiKey counts as configured.
 * GetConnections and GetConnectionTypes exclude each other: the first returns an entry only when a
 * token exists, and the second returns one only when no token exists. Action URLs come from
 * ConnectionUrls, and the list of actions grows when multitenancy is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Scoro.Settings
{
    /// <summary>
    /// Holds nothing but the injected services, so every result follows the snapshot and
    /// translations passed in the context.
    /// </summary>
    public class ConnectionProvider(
        ConnectionUrls connectionUrls,
        IE ie,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor) : IConnectionProvider, IConnectionConfigurationProvider
    {
        private readonly ConnectionUrls _connectionUrls = connectionUrls;
        private readonly IE _ie = ie;
        private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;

        public Connection[] GetConnections(ConnectionContext context)
        {
            var userData = context.AppSettingsSnapshot.GetScoroUserData(_ie);
            // Without a user token there is nothing to manage, so the array is empty;
            // GetConnectionTypes covers this case by offering the connect entry.
            if (userData?.UserToken == null)
            {
                return [];
            }

            var scoroSettings = context.AppSettingsSnapshot.GetScoroSettings();

            // Always one entry when connected; missing settings count as SyncToScoro false, which
            // leaves the sync actions out.
            Connection[] connections = [
                GetConnection(context, "scoro.description", GetMyConnectionActions(context.Translation, scoroSettings?.SyncToScoro ?? false).ToArray()),
            ];

            return connections;
        }

        public ConnectionType[] GetConnectionTypes(ConnectionContext context)
        {
            var translation = context.Translation;
            var globalSettingsSnapshot = context.AppSettingsSnapshot;

            var configuration = globalSettingsSnapshot.GetScoroConfiguration(_ie);
            var isConfigured = configuration is { ApiKey: not null };
            var scoroUserData = globalSettingsSnapshot.GetScoroUserData(_ie);
            var userIsConnected = scoroUserData?.UserToken != null;

            // Offers nothing to a connected user, or when no API key is stored and multitenancy is
            // off. Example: unconfigured, multitenancy on, no token gives one type whose action
            // opens the "configure" form, while a configured single-tenant setup opens
            // "userSettings".
            if ((!isConfigured && !_multitenancySettings.Enabled) || userIsConnected)
            {
                return [];
            }
            
            ConnectionType[] connectionTypes = [
                new ConnectionType(
                    translation["scoro.name"],
                    translation["scoro.description"],
                    new ConnectionAction(
                        translation["scoro.connect"],
                        _multitenancySettings.Enabled ? _connectionUrls.MyConnectionsForm("configure") : _connectionUrls.MyConnectionsForm("userSettings"),
                        default(ConnectionActionType)),
                    IconName: ScoroPlugin.IconName
                    )
                ];

            return connectionTypes;
        }

        /// <summary>
        /// The checks below run in priority order (connected, configured, allowed to configure,
        /// fallback), and the first match decides the card.
        /// </summary>
        public OnboardingConnection? GetHelpConnection(ConnectionContext context)
        {
            var localization = context.Translation;
            var globalSettingsSnapshot = context.AppSettingsSnapshot;
            OnboardingConnection CreateOnboardingConnection(bool disableButton, ConnectionAction action) => new(ScoroPlugin.Id, localization["scoro.name"], localization["scoro.onboardingDescription"], disableButton, action, ScoroPlugin.IconName);

            {
                var userData = globalSettingsSnapshot.GetScoroUserData(_ie);
                if (userData?.UserToken != null)
                {
                    // Connected: the button is disabled and its action carries no URL or type.
                    return CreateOnboardingConnection(true, new(localization["administration.plugins.connected"], null, null));
                }
            }

            {
                var configuration = globalSettingsSnapshot.GetScoroConfiguration(this._ie);
                if (configuration is { ApiKey: not null })
                {
                    // Configured but not connected: links the user to their own settings form.
                    return CreateOnboardingConnection(false, new(localization["scoro.connect"], this._connectionUrls.MyConnectionsForm("userSettings"), ConnectionActionType.Link));
                }
            }

            // Nothing configured: users with ManagePlugins, or any user under multitenancy, get a
            // form to set it up; multitenancy uses the My connections form with the connect label,
            // otherwise the admin form with the configure label.
            if (this._authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins)
                || this._multitenancySettings.Enabled)
            {
                return CreateOnboardingConnection(false, new ConnectionAction(
                    this._multitenancySettings.Enabled ? localization["scoro.connect"] : localization["scoro.configure"],
                    this._multitenancySettings.Enabled ? this._connectionUrls.MyConnectionsForm("configure") : this._connectionUrls.ConnectionsConfigurationForm("configure"),
                    default(ConnectionActionType)));
            }

            // Everyone else gets a connect button with no URL that carries the
            // contact-administrator toast instead.
            return CreateOnboardingConnection(false, new ConnectionAction(
                localization["scoro.connect"],
                null,
                null,
                toastMessage: localization["administration.plugins.contactAdministratorMessage"]));
        }

        /// <summary>
        /// Administrator view: always one entry, and its actions depend only on whether an API key
        /// is stored.
        /// </summary>
        public Connection GetConnectionConfiguration(ConnectionContext context)
        {
            var configuration = context.AppSettingsSnapshot.GetScoroConfiguration(_ie);
            var isConfigured = configuration is { ApiKey: not null };

            return GetConnection(context, "scoro.description", CreateConfigurationActions(isConfigured, context).ToArray());
        }

        /// <summary>
        /// Yields in display order, with user settings first and disconnect last. The other actions
        /// appear only under multitenancy, and the sync ones also need syncToScoro. Example:
        /// multitenancy on with sync gives 6 actions, multitenancy off gives 2.
        /// </summary>
        private IEnumerable<ConnectionAction> GetMyConnectionActions(IReadOnlyDictionary<string, string> translation, bool syncToScoro)
        {
            yield return new ConnectionAction(translation["scoro.userSettings"], _connectionUrls.MyConnectionsForm("userSettings"), default(ConnectionActionType));

            if (_multitenancySettings.Enabled)
            {
                if (syncToScoro)
                {
                    // GetValueOrDefault yields null for a missing translation key, where the
                    // indexer used elsewhere would throw.
                    yield return new ConnectionAction(translation.GetValueOrDefault("scoro.syncNow"), _connectionUrls.ApiAction("sync"), ConnectionActionType.Link);
                    yield return new ConnectionAction(translation.GetValueOrDefault("scoro.syncReport"), _connectionUrls.SyncReports(), default(ConnectionActionType));
                }
                yield return new ConnectionAction(translation["scoro.editSettings"], _connectionUrls.MyConnectionsForm("settings"), default(ConnectionActionType));
                yield return new ConnectionAction(translation["scoro.editConfiguration"], _connectionUrls.MyConnectionsForm("configure"), default(ConnectionActionType));
            }

            yield return new ConnectionAction(translation.GetValueOrDefault("scoro.disconnect"), _connectionUrls.ApiAction("disconnect"), ConnectionActionType.Link);
        }

        private IEnumerable<ConnectionAction> CreateConfigurationActions(bool isConfigured, ConnectionContext context)
        {
            // Configured: up to five actions, with sync now and sync report present only when
            // SyncToScoro is true and the delete action last. Unconfigured: only the configure
            // action.
            if (isConfigured)
            {
                var settings = context.AppSettingsSnapshot.GetScoroSettings();

                if (settings?.SyncToScoro == true)
                {
                    yield return new ConnectionAction(context.Translation["scoro.syncNow"], _connectionUrls.ApiAction("sync"), ConnectionActionType.Link);
                }
                yield return new ConnectionAction(context.Translation["scoro.editSettings"], _connectionUrls.ConnectionsConfigurationForm("settings"), default(ConnectionActionType));
                yield return new ConnectionAction(context.Translation["scoro.editConfiguration"], _connectionUrls.ConnectionsConfigurationForm("configure"), default(ConnectionActionType));
                if (settings?.SyncToScoro == true)
                {
                    yield return new ConnectionAction(context.Translation.GetValueOrDefault("scoro.syncReport"), _connectionUrls.SyncReports(), default(ConnectionActionType));
                }
                // Attaches "scoro.removeWarning" as the action's question before the "remove" API
                // action.
                yield return new ConnectionAction(context.Translation["scoro.deleteConfiguration"], _connectionUrls.ApiAction("remove"), ConnectionActionType.Link, messageQuestion: context.Translation["scoro.removeWarning"]);
            }
            else
            {
                yield return new ConnectionAction(context.Translation["scoro.configure"], _connectionUrls.ConnectionsConfigurationForm("configure"), default(ConnectionActionType));
            }
        }

        /// <summary>
        /// Uses the name translation for both the first and third arguments; only the description
        /// key varies.
        /// </summary>
        private Connection GetConnection(ConnectionContext context, string descriptionTranslationKey, ConnectionAction[] actions)
        {
            var translation = context.Translation;
            return new Connection(
                translation["scoro.name"],
                translation[descriptionTranslationKey],
                translation["scoro.name"],
                actions,
                IconName: ScoroPlugin.IconName);
        }
    }
}
