/*
 * Builds the Harvest entries for the connection screens: the user's own connection, the offer to
 * connect, the onboarding help card and the admin configuration entry. Each method reads the
 * settings snapshot from the context and decides by whether a Harvest user is stored, whether
 * credentials with a secret exist (IsConfigurationSet), whether an admin user exists, whether
 * multitenancy is enabled and whether authentication is OpenIdConnect, called cloud here. Action
 * lists come from iterators that are copied into arrays and wrapped by GetConnection. All labels
 * are looked up in the context's translation dictionary.
 */
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Harvest.Settings;

public class ConnectionProvider : IConnectionProvider, IConnectionConfigurationProvider
{
    private readonly ConnectionUrls _connectionUrls;
    /// <summary>
    /// Handed to the snapshot readers for the Harvest configuration and admin user; it is never
    /// used otherwise.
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
    /// Only a user with a stored Harvest user gets a connection; anyone else gets an empty array.
    /// </summary>
    public Connection[] GetConnections(ConnectionContext context)
    {
        HarvestUserDocument? harvestUser = context.AppSettingsSnapshot.GetHarvestUser();

        if (harvestUser == null)
        {
            return [];
        }

        // With no settings record, sync counts as off, which hides the sync-now and sync-report
        // actions.
        bool syncToHarvest = context.AppSettingsSnapshot.GetHarvestSettings()?.SyncToHarvest ?? false;

        return
        [
            GetConnection(context, "harvest.descriptionIfConnected", GetMyConnectionActions(context.Translation, syncToHarvest).ToArray())
        ];
    }

    /// <summary>
    /// Offers a connect type only when Harvest is set up and the current user is not yet connected.
    /// </summary>
    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        IGlobalAppSettingsSnapshot snapshot = context.AppSettingsSnapshot;
        bool isConnected = snapshot.GetHarvestUser() != null;
        // With multitenancy, stored credentials are enough; otherwise an admin user with a refresh
        // token is needed. For example, with multitenancy off and an admin user whose RefreshToken
        // is null, this is false and an empty array is returned.
        bool configurationConfigured = _multitenancySettings.Enabled
            ? IsConfigurationSet(snapshot)
            : snapshot.GetHarvestAdminUser(_ie) is { RefreshToken: not null };

        if (!configurationConfigured || isConnected)
        {
            return [];
        }

        return
        [
            new ConnectionType(context.Translation["harvest.name"], context.Translation["harvest.description"], new ConnectionAction(
                context.Translation["harvest.connect"], _multitenancySettings.Enabled ?
                    _connectionUrls.ApiAction("adminConnect") : _connectionUrls.OAuthUri(),
                ConnectionActionType.Form), HarvestPlugin.IconName)
        ];
    }

    /// <summary>
    /// Checks run in order and the first match wins: cloud without credentials, already connected,
    /// configured, allowed to manage plugins, and then everyone else.
    /// </summary>
    public OnboardingConnection? GetHelpConnection(ConnectionContext context)
    {
        IGlobalAppSettingsSnapshot snapshot = context.AppSettingsSnapshot;
        var isCloud = snapshot.AuthenticationType() == "OpenIdConnect";
        // In cloud mode without credentials there is no help card at all, so the caller gets null.
        if (isCloud && !IsConfigurationSet(snapshot))
        {
            return null;
        }

        if (context.AppSettingsSnapshot.GetHarvestUser() != null)
        {
            // Connected users see a disabled button with no URL.
            return GetOnboardingConnection(true, new ConnectionAction(
                context.Translation["administration.plugins.connected"], null, null));
        }

        // Under multitenancy the connect action is offered even when IsConfigurationConfigured is
        // false.
        if (IsConfigurationConfigured(snapshot) || _multitenancySettings.Enabled)
        {
            return GetOnboardingConnection(false, new ConnectionAction(
                context.Translation["harvest.connect"], _multitenancySettings.Enabled
                    ? _connectionUrls.ApiAction("adminConnect")
                    : _connectionUrls.OAuthUri(), ConnectionActionType.Form));
        }

        // Harvest is not set up, so only users allowed to manage plugins get a configure action:
        // cloud posts to adminConnect, and otherwise the user is redirected to the configure form.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins))
        {
            return GetOnboardingConnection(false,
                isCloud
                    ? new ConnectionAction(
                        context.Translation["harvest.configure"],
                        _connectionUrls.ApiAction("adminConnect"),
                        ConnectionActionType.Form)
                    : new ConnectionAction(
                        context.Translation["harvest.configure"],
                        _connectionUrls.ConnectionsConfigurationForm("configure"),
                        ConnectionActionType.Redirect));
        }

        // Everyone else gets a connect label with no URL and a message telling them to contact an
        // administrator.
        return GetOnboardingConnection(false, new ConnectionAction(context.Translation["harvest.connect"],
            null, null,
            context.Translation["administration.plugins.contactAdministratorMessage"]));

        // A local function, so that it can use the context's translations and keep the plugin ID,
        // name, description and icon the same for every branch.
        OnboardingConnection GetOnboardingConnection(bool disableButton, ConnectionAction action)
        {
            return new OnboardingConnection(HarvestPlugin.Id, context.Translation["harvest.name"],
                context.Translation["harvest.onboardingDescription"], disableButton, action, HarvestPlugin.IconName);
        }
    }

    public Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        bool isCloud = context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect";
        bool configurationSet = IsConfigurationSet(context.AppSettingsSnapshot);
        // Because && binds tighter than ||, this hides the entry under any multitenancy setup, and
        // in cloud mode only while credentials are missing.
        if (_multitenancySettings.Enabled || isCloud && !configurationSet)
        {
            return null;
        }

        return GetConnection(context, "harvest.description",
            CreateConfigurationActions(context, isCloud).ToArray());
    }

    /// <summary>
    /// Cloud mode needs an admin user to exist, whatever its token; other modes need credentials
    /// with a secret.
    /// </summary>
    private bool IsConfigurationConfigured(IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.AuthenticationType() == "OpenIdConnect"
            ? snapshot.GetHarvestAdminUser(_ie) != null
            : IsConfigurationSet(snapshot);
    }

    /// <summary>
    /// Under multitenancy the order is sync now, edit settings and sync report, with the sync
    /// actions only when sync is on. Disconnect always comes last, and without multitenancy it is
    /// the only action.
    /// </summary>
    private IEnumerable<ConnectionAction> GetMyConnectionActions(IReadOnlyDictionary<string, string> translation, bool syncToHarvest)
    {
        if (_multitenancySettings.Enabled)
        {
            if (syncToHarvest)
            {
                // The ! only silences the null warning, so a missing translation key yields a null
                // label.
                yield return new ConnectionAction(translation.GetValueOrDefault("harvest.syncNow")!,
                    _connectionUrls.ApiAction("sync"), type: ConnectionActionType.Form);
            }

            yield return new ConnectionAction(translation.GetValueOrDefault("harvest.editSettings")!,
                _connectionUrls.MyConnectionsForm("settings"), ConnectionActionType.Redirect);

            if (syncToHarvest)
            {
                yield return new ConnectionAction(
                    translation.GetValueOrDefault("harvest.syncReport")!, _connectionUrls.SyncReports(),
                    ConnectionActionType.Redirect);
            }
        }

        yield return new ConnectionAction(
            translation.GetValueOrDefault("harvest.disconnect")!, _connectionUrls.ApiAction("disconnect"),
            ConnectionActionType.Form);
    }

    /// <summary>
    /// Admin actions: a configured setup gets management actions, and an unconfigured one gets a
    /// single configure action whose target depends on cloud mode.
    /// </summary>
    private IEnumerable<ConnectionAction> CreateConfigurationActions(
        ConnectionContext context, bool isCloud)
    {
        bool configurationConfigured = IsConfigurationConfigured(context.AppSettingsSnapshot);
        bool syncToHarvest = context.AppSettingsSnapshot.GetHarvestSettings()?.SyncToHarvest ?? false;
        if (configurationConfigured)
        {
            if (syncToHarvest)
            {
                yield return new ConnectionAction(context.Translation.GetValueOrDefault("harvest.syncNow")!,
                _connectionUrls.ApiAction("sync"), type: ConnectionActionType.Form);
            }

            yield return new ConnectionAction(context.Translation.GetValueOrDefault("harvest.editSettings")!,
                _connectionUrls.ConnectionsConfigurationForm("settings"), ConnectionActionType.Redirect);

            // Editing credentials is offered only outside cloud mode, because cloud setup goes
            // through adminConnect.
            if (!isCloud)
            {
                yield return new ConnectionAction(context.Translation.GetValueOrDefault("harvest.editConfiguration")!,
                    _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.Redirect);
            }

            if (syncToHarvest)
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("harvest.syncReport")!, _connectionUrls.SyncReports(),
                    ConnectionActionType.Redirect);
            }

            // Removal is a form post that asks first, using the removeWarning text as its
            // confirmation question.
            yield return new ConnectionAction(context.Translation.GetValueOrDefault("harvest.deleteConfiguration")!,
                _connectionUrls.ApiAction("remove"), type: ConnectionActionType.Form,
                messageQuestion: context.Translation.GetValueOrDefault("harvest.removeWarning")!);
        }
        else if (isCloud)
        {
            yield return new ConnectionAction(context.Translation.GetValueOrDefault("harvest.configure")!,
                _connectionUrls.ApiAction("adminConnect"), type: ConnectionActionType.Form);
        }
        else
        {
            yield return new ConnectionAction(context.Translation.GetValueOrDefault("harvest.configure")!,
                _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.Redirect);
        }
    }

    /// <summary>
    /// Both a configuration record and a non-null secret are needed; a record whose ClientSecret is
    /// null counts as not set.
    /// </summary>
    private bool IsConfigurationSet(IGlobalAppSettingsSnapshot snapshot)
    {
        Configuration? configuration = snapshot.GetHarvestConfiguration(_ie);
        return configuration != null && configuration.ClientSecret != null;
    }

    /// <summary>
    /// The Harvest name fills both the first and the third argument; only the description key
    /// changes between callers.
    /// </summary>
    private Connection GetConnection(ConnectionContext context,
        string descriptionTranslationKey, ConnectionAction[] actions)
    {
        return new Connection(context.Translation["harvest.name"],
            context.Translation[descriptionTranslationKey], context.Translation["harvest.name"], actions,
            HarvestPlugin.IconName);
    }
}
