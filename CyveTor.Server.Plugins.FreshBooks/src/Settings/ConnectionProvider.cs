/*
 * Decides which FreshBooks entries the host's connections pages show and which actions each one
 * offers, reading the current app-settings snapshot on each call. Three inputs drive every choice:
 * whether multitenancy is enabled, whether the authentication type is "OpenIdConnect", and whether
 * a client secret or an admin user is stored. The public methods pick a case and call the private
 * iterators for ordered action lists, which GetConnection then wraps with the translated name and
 * description. No state is kept between calls beyond the injected services.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public class ConnectionProvider : IConnectionProvider, IConnectionConfigurationProvider
{
    private readonly ConnectionUrls _connectionUrls;
    /// <summary>
    /// Passed through to the snapshot's FreshBooks configuration and admin-user lookups.
    /// </summary>
    private readonly IE _ie;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ConnectionProvider(ConnectionUrls connectionUrls, IE ie, IMultitenancySettings multitenancySettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _connectionUrls = connectionUrls;
        _ie = ie;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <summary>
    /// Returns nothing until the snapshot holds a FreshBooks user; otherwise returns one entry
    /// whose actions come from GetMyConnectionActions, e.g. multitenant with sync on gives sync
    /// now, edit settings, sync report, disconnect.
    /// </summary>
    public Connection[] GetConnections(ConnectionContext context)
    {
        var user = context.AppSettingsSnapshot.GetFreshBooksUser();
        if (user == null)
        {
            return [];
        }

        // Absent settings count as sync turned off.
        var syncToFreshBooks = context.AppSettingsSnapshot.GetFreshBooksSettings()?.SyncToFreshBooks ?? false;
        var connectionActions = GetMyConnectionActions(context.Translation, syncToFreshBooks);

        // The spread copies the lazy iterator into the array the entry needs.
        return [GetConnection(context, "freshBooks.descriptionIfConnected", [.. connectionActions])];
    }

    /// <summary>
    /// Offers the connect option only while FreshBooks is available and the current user is not yet
    /// connected.
    /// </summary>
    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        var snapshot = context.AppSettingsSnapshot;

        var connected = snapshot.GetFreshBooksUser() != null;
        // Single-tenant availability needs an admin user holding a refresh token; multitenant
        // needs only a stored client secret.
        var available = !_multitenancySettings.Enabled
            ? snapshot.GetFreshBooksAdminUser(_ie)?.RefreshToken != null
            : IsConfigurationSet(snapshot);
        if (!available || connected)
        {
            return [];
        }

        // Multitenant connects through the adminConnect API action, single-tenant through the
        // OAuth URI; both open as a dialog.
        return [
            new ConnectionType(
                context.Translation["freshBooks.name"],
                context.Translation["freshBooks.description"],
                new ConnectionAction(
                    context.Translation["freshBooks.connect"],
                    _multitenancySettings.Enabled
                        ? _connectionUrls.ApiAction("adminConnect")
                        : _connectionUrls.OAuthUri(),
                    ConnectionActionType.Dialog),
                FreshBooksPlugin.IconName)
        ];
    }

    /// <summary>
    /// Builds the onboarding card by checking cases in order: hidden, already connected, ready to
    /// connect, configurable by this caller, or else a message to contact an administrator.
    /// </summary>
    public OnboardingConnection GetHelpConnection(ConnectionContext context)
    {
        var snapshot = context.AppSettingsSnapshot;
        // Null hides the card when OpenIdConnect is used but no client secret is stored.
        if (context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect" && !IsConfigurationSet(snapshot))
        {
            return null;
        }

        // A connected user gets a disabled button labelled as connected.
        if (context.AppSettingsSnapshot.GetFreshBooksUser() != null)
        {
            return GetHelpConnection(true, new ConnectionAction(context.Translation["administration.plugins.connected"]));
        }

        // Under OpenIdConnect "configured" means an admin user exists, otherwise it means a client
        // secret is stored; enabled multitenancy passes this step regardless.
        if (IsConfigurationConfigured(snapshot) || _multitenancySettings.Enabled)
        {
            return GetHelpConnection(false, new ConnectionAction(
                context.Translation["freshBooks.connect"],
                _multitenancySettings.Enabled
                    ? _connectionUrls.ApiAction("adminConnect")
                    : _connectionUrls.OAuthUri(),
                ConnectionActionType.Dialog));
        }

        // Unconfigured: only plugin managers may configure; OpenIdConnect uses the admin
        // connect dialog, otherwise the credentials form.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManagePlugins))
        {
            return GetHelpConnection(false, context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect"
                ? new ConnectionAction(
                    context.Translation["freshBooks.configure"],
                    _connectionUrls.ApiAction("adminConnect"),
                    ConnectionActionType.Dialog)
                : new ConnectionAction(
                    context.Translation["freshBooks.configure"],
                    _connectionUrls.ConnectionsConfigurationForm("configure"),
                    ConnectionActionType.Link));
        }
        else
        {
            // Without a URL or action type, the action carries only the contact-administrator
            // message.
            return GetHelpConnection(false, new ConnectionAction(
                context.Translation["freshBooks.connect"],
                null,
                null,
                context.Translation["administration.plugins.contactAdministratorMessage"]));
        }

        // Local overload that fills in the fixed plugin id, name, description and icon around the
        // chosen action and button state; it captures context from the enclosing method.
        OnboardingConnection GetHelpConnection(bool disableButton, ConnectionAction action)
        {
            return new OnboardingConnection(
                FreshBooksPlugin.Id,
                context.Translation["freshBooks.name"],
                context.Translation["freshBooks.onboardingDescription"],
                disableButton,
                action,
                FreshBooksPlugin.IconName);
        }
    }


    /// <summary>
    /// Returns null under multitenancy, or under OpenIdConnect before a client secret is stored;
    /// otherwise returns the admin entry with actions from CreateConfigurationActions.
    /// </summary>
    public Connection GetConnectionConfiguration(ConnectionContext context)
    {
        var isCloud = context.AppSettingsSnapshot.AuthenticationType() == "OpenIdConnect";
        var hasSecret = context.AppSettingsSnapshot.GetFreshBooksConfiguration(_ie)?.ClientSecret != null;
        if (_multitenancySettings.Enabled || (isCloud && !hasSecret))
        {
            return null;
        }

        return GetConnection(
            context,
            "freshBooks.description",
            [.. CreateConfigurationActions(context, isCloud)]);
    }

    /// <summary>
    /// Unlike IsConfigurationSet, the test depends on the authentication type: OpenIdConnect
    /// requires an admin user, other types a client secret.
    /// </summary>
    private bool IsConfigurationConfigured(IGlobalAppSettingsSnapshot snapshot)
    {
        var configuration = snapshot.GetFreshBooksConfiguration(_ie);
        return snapshot.AuthenticationType() == "OpenIdConnect"
            ? snapshot.GetFreshBooksAdminUser(_ie) != null
            : configuration?.ClientSecret != null;
    }

    /// <summary>
    /// Yields in display order; single-tenant gets only the final disconnect action, while
    /// multitenant first adds edit settings and, when syncing, sync now before it and sync report
    /// after it.
    /// </summary>
    private IEnumerable<ConnectionAction> GetMyConnectionActions(IReadOnlyDictionary<string, string> translation, bool syncToFreshBooks)
    {
        if (_multitenancySettings.Enabled)
        {
            if (syncToFreshBooks)
            {
                yield return new ConnectionAction(
                    translation.GetValueOrDefault("freshBooks.syncNow"),
                    _connectionUrls.ApiAction("sync"),
                    ConnectionActionType.Dialog);
            }

            yield return new ConnectionAction(
                translation.GetValueOrDefault("freshBooks.editSettings"),
                _connectionUrls.MyConnectionsForm("settings"),
                ConnectionActionType.Link);

            if (syncToFreshBooks)
            {
                yield return new ConnectionAction(
                    translation.GetValueOrDefault("freshBooks.syncReport"),
                    _connectionUrls.SyncReports(),
                    ConnectionActionType.Link);
            }
        }

        yield return new ConnectionAction(
            translation.GetValueOrDefault("freshBooks.disconnect"),
            _connectionUrls.ApiAction("disconnect"),
            ConnectionActionType.Dialog);
    }

    /// <summary>
    /// When configured, yields in order: sync now if syncing, edit settings, edit configuration
    /// except under OpenIdConnect, sync report if syncing, and delete. For example,
    /// non-OpenIdConnect with sync off gives edit settings, edit configuration, delete. When
    /// unconfigured, it yields a single configure action.
    /// </summary>
    private IEnumerable<ConnectionAction> CreateConfigurationActions(ConnectionContext context, bool isCloud)
    {
        var configured = IsConfigurationConfigured(context.AppSettingsSnapshot);
        var syncToFreshBooks = context.AppSettingsSnapshot.GetFreshBooksSettings()?.SyncToFreshBooks ?? false;
        if (configured)
        {
            if (syncToFreshBooks)
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("freshBooks.syncNow"),
                    _connectionUrls.ApiAction("sync"),
                    ConnectionActionType.Dialog);
            }

            yield return new ConnectionAction(
                context.Translation.GetValueOrDefault("freshBooks.editSettings"),
                _connectionUrls.ConnectionsConfigurationForm("settings"),
                ConnectionActionType.Link);

            if (!isCloud)
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("freshBooks.editConfiguration"),
                    _connectionUrls.ConnectionsConfigurationForm("configure"),
                    ConnectionActionType.Link);
            }

            if (syncToFreshBooks)
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("freshBooks.syncReport"),
                    _connectionUrls.SyncReports(),
                    ConnectionActionType.Link);
            }

            // The delete action carries the remove warning as its fourth argument.
            yield return new ConnectionAction(
                context.Translation.GetValueOrDefault("freshBooks.deleteConfiguration"),
                _connectionUrls.ApiAction("remove"),
                ConnectionActionType.Dialog,
                context.Translation.GetValueOrDefault("freshBooks.removeWarning"));
        }
        else
        {
            // OpenIdConnect configures through the adminConnect dialog, other types through the
            // configure form link.
            if (isCloud)
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("freshBooks.configure"),
                    _connectionUrls.ApiAction("adminConnect"),
                    ConnectionActionType.Dialog);
            }
            else
            {
                yield return new ConnectionAction(
                    context.Translation.GetValueOrDefault("freshBooks.configure"),
                    _connectionUrls.ConnectionsConfigurationForm("configure"),
                    ConnectionActionType.Link);
            }
        }
    }

    /// <summary>
    /// Checks only for a stored client secret, whatever the authentication type.
    /// </summary>
    private bool IsConfigurationSet(IGlobalAppSettingsSnapshot snapshot)
        => snapshot.GetFreshBooksConfiguration(_ie)?.ClientSecret != null;


    /// <summary>
    /// Wraps the actions with the translated name, used for both the first and third Connection
    /// arguments, and with the translated description for the given key.
    /// </summary>
    private Connection GetConnection(ConnectionContext context, string descriptionTranslationKey, ConnectionAction[] actions)
    {
        return new Connection(
            context.Translation["freshBooks.name"],
            context.Translation[descriptionTranslationKey],
            context.Translation["freshBooks.name"],
            actions,
            FreshBooksPlugin.IconName);
    }
}
