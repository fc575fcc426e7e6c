using CyveTor.Server.Plugins.Asana.Authentication;
using CyveTor.Server.Plugins.Asana.DataAccess;
using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Asana.Settings;

/// <summary>
/// The Asana configuration (OAuth app) and settings (workspace, closed tasks, assigned only,
/// starting tags) forms, the admin's and the users' connections, and their removal.
/// </summary>
public class SettingsService(
    GlobalAppSettings globalAppSettings,
    AuthenticationSessionService authenticationSessionService,
    IHttpContextAccessor httpContextAccessor,
    ConnectionUrls connectionUrls,
    IE ie,
    TranslationCache translationCache,
    WebHostConfiguration configuration,
    DataProvider dataProvider,
    IUserDatabase userDatabase,
    TagCombinationsCache tagCombinationsCache,
    IMultitenancySettings multitenancySettings,
    IUserAccessor userAccessor,
    ILogger<SettingsService> logger,
    AsanaTagCombinationsUpdater tagCombinationsUpdater,
    AsanaTagCombinationsScheduler tagCombinationsScheduler,
    LongRunningTaskRunner longRunningTaskRunner,
    StartingTagsValidator startingTagsValidator)
{
    public static readonly string SourceName = "CyveTor/Asana";
    public static readonly string SettingsWorkspaceFormId = "selectedWorkspace";
    public static readonly string SettingsCheckboxFormId = "showClosed";
    public static readonly string SettingsCheckboxOptionFormId = "closedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsStartingTagsFormId = "startingTags";

    private const int DefaultClosedWithinDays = 30;

    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        if (httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var translation = (await translationCache.GetTranslationAsync().ConfigureAwait(false)).Mapper;
        var asanaConfiguration = globalAppSettings.GetSnapshot().GetAsanaConfiguration(ie);

        return new ConnectionForm(
            translation.GetValueOrDefault(SourceName) + " - " + translation.GetValueOrDefault("configuration"), null,
            [
                new ConnectionInputField("clientId", ConnectionInputField.TypeString, translation.GetValueOrDefault("asana.clientId"), value: asanaConfiguration?.ClientId),
                new ConnectionInputField("clientSecret", ConnectionInputField.TypeString, translation.GetValueOrDefault("asana.clientSecret"), value: asanaConfiguration?.ClientSecret),
                new ConnectionLabelsField("redirectUris", translation.GetValueOrDefault("asana.redirectUris"),
                    labels: httpContextAccessor.HttpContext.Request.GetPossibleUrls(configuration, connectionUrls.RedirectUriEndpoint()),
                    helpText: translation.GetValueOrDefault("asana.redirectUrisHelp")),
            ],
            [
                new ConnectionAction(translation.GetValueOrDefault("asana.testConfiguration"), connectionUrls.ApiAction("testconnection"), ConnectionActionType.Post),
                new ConnectionAction(translation.GetValueOrDefault("save"), connectionUrls.ApiAction("configure"), ConnectionActionType.Post),
                new ConnectionAction(translation.GetValueOrDefault("cancel"), ConnectionUrls.ConnectionsConfiguration),
            ],
            AsanaPlugin.IconName);
    }

    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var existingConfiguration = snapshot.GetAsanaConfiguration(ie);

        // A changed client id or secret is not saved here: the question leads to editconfiguration,
        // which removes the users' data first.
        if (existingConfiguration?.ClientSecret != null &&
            (existingConfiguration.ClientSecret != configuration.ClientSecret || existingConfiguration.ClientId != configuration.ClientId))
        {
            var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
            return new ConnectionAction("from save to edit", connectionUrls.EditConfiguration(), ConnectionActionType.Post,
                messageQuestion: translation.Mapper.GetValueOrDefault("asana.saveConfigurationWarning"));
        }

        await SaveConfigurationAsync(configuration).ConfigureAwait(false);

        // Without settings the admin has never connected, so the admin sign-in comes next.
        return snapshot.GetAsanaSettings() == null
            ? new ConnectionAction("from save", connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get)
            : new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration);
    }

    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await SaveConfigurationAsync(configuration).ConfigureAwait(false);

        return new ConnectionAction("from save", connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get);
    }

    public ConnectionAction GetOAuthUriAction(bool showAdminResponse) =>
        new("OAuthUri", GetOAuthUri(showAdminResponse), ConnectionActionType.Get);

    public string GetOAuthUri(bool isAdminSession)
    {
        if (httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var asanaConfiguration = globalAppSettings.GetSnapshot().GetAsanaConfiguration(ie);
        if (asanaConfiguration?.ClientId == null || asanaConfiguration.ClientSecret == null)
        {
            throw new ArgumentException("Configuration for Asana not set");
        }

        var redirectUri = asanaConfiguration.RedirectUri ??
                          httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(connectionUrls.RedirectUriEndpoint());

        return authenticationSessionService.StartSession(
            new AuthenticationSession(asanaConfiguration with { RedirectUri = redirectUri }, isAdminSession, IsTest: false));
    }

    /// <summary>
    /// The admin's refresh token goes to the global scope (the user's with multitenancy, where the
    /// admin is also this tenant's Asana user).
    /// </summary>
    public async Task SaveAdminAccessTokenAsync(AuthenticationTokens tokens)
    {
        using var updater = multitenancySettings.Enabled
            ? await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        updater.SetAsanaAdminUser(new AdminUser(tokens.UserData?.Email, tokens.RefreshToken), ie);
        if (multitenancySettings.Enabled)
        {
            updater.SetAsanaUser(new AsanaUser(tokens.UserData!.Id.ToString(), tokens.UserData.Email));
        }

        await updater.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// False when another user is already connected to the same Asana account.
    /// </summary>
    public async Task<bool> TryAndSaveUsersDataAsync(string userId, string username)
    {
        if (!multitenancySettings.Enabled)
        {
            var users = await userDatabase.GetAllUsersAsync(CancellationToken.None).ConfigureAwait(false);
            if (users.Any(u => globalAppSettings.GetSnapshot(SettingsScopes.User(u.UserId)).GetAsanaUser()?.Id == userId))
            {
                return false;
            }
        }

        using var updater = await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
        updater.SetAsanaUser(new AsanaUser(userId, username));
        await updater.CommitAsync().ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// The settings form once the admin is connected, else the admin sign-in.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var adminUser = snapshot.GetAsanaAdminUser(ie);
        var settings = snapshot.GetAsanaSettings();

        try
        {
            if (adminUser?.RefreshToken != null)
            {
                var workspaces = await dataProvider.GetWorkspacesAsync(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                var translation = (await translationCache.GetTranslationAsync(cancellationToken).ConfigureAwait(false)).Mapper;

                return new ConnectionForm(
                    translation.GetValueOrDefault(SourceName) + " - " + translation.GetValueOrDefault("settings"), null,
                    [
                        new ConnectionLabelsField("adminUser", translation.GetValueOrDefault("asana.authenticatedUser"),
                            labels: [adminUser.Username],
                            Action: new ConnectionAction(translation.GetValueOrDefault("asana.changeUser"), connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get),
                            helpText: translation.GetValueOrDefault("asana.authenticatedUserHelp")),
                        new ConnectionRadio(SettingsWorkspaceFormId, translation.GetValueOrDefault("asana.workspace"), null, null,
                            workspaces.Select(SettingsWorkspace.CreateFromWorkspace).Select(w => new ConnectionOption(w.Name, w.Id)).ToArray(),
                            @checked: settings?.SelectedWorkspaceId ?? workspaces.FirstOrDefault()?.Id),
                        new ConnectionRadio(SettingsCheckboxFormId, translation.GetValueOrDefault("asana.tasksClosedWithinDays"), null, null,
                            [new ConnectionOption(translation.GetValueOrDefault("yes"), true), new ConnectionOption(translation.GetValueOrDefault("no"), false)],
                            @checked: settings?.ShowClosed ?? false),
                        new ConnectionInputField(SettingsCheckboxOptionFormId, ConnectionInputField.TypeNumber, translation.GetValueOrDefault("asana.closedWithinDays"),
                            SettingsCheckboxFormId, true, (settings?.ClosedWithinDays ?? DefaultClosedWithinDays).ToString()),
                        new ConnectionRadio(SettingsAssignedFormId, translation.GetValueOrDefault("asana.showTasks"), null, null,
                            [
                                new ConnectionOption(translation.GetValueOrDefault("asana.all"), false),
                                new ConnectionOption(translation.GetValueOrDefault(multitenancySettings.Enabled ? "asana.assignedToMe" : "asana.assignedToUser"), true),
                            ],
                            @checked: settings?.AssignedOnly ?? true),
                        new ConnectionInputField(SettingsStartingTagsFormId, ConnectionInputField.TypeString, translation.GetValueOrDefault("asana.startingTags"),
                            value: settings == null ? "Asana" : settings.StartingTags == null ? null : string.Join(", ", settings.StartingTags)),
                    ],
                    [
                        new ConnectionAction(translation.GetValueOrDefault("save"), connectionUrls.ApiAction("settings"), ConnectionActionType.Post),
                        new ConnectionAction(translation.GetValueOrDefault("cancel"), multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration),
                    ],
                    AsanaPlugin.IconName);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading Asana workspaces");
        }

        return GetOAuthUriAction(showAdminResponse: true);
    }

    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        var startingTags = PluginStartingTagsHelper.SplitStringOrNull(form.StartingTags);
        var existingSettings = globalAppSettings.GetSnapshot().GetAsanaSettings();
        // Empty starting tags pass unchecked only when the saved settings had none either.
        if (!(existingSettings is { StartingTags: null } && startingTags == null) &&
            !startingTagsValidator.Validate(AsanaPlugin.Id, startingTags, out var errorKey))
        {
            var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
            return new ConnectionAction("settings error", formErrors:
                [new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper.GetValueOrDefault(errorKey))]);
        }

        using (var updater = multitenancySettings.Enabled
                   ? await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
                   : await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            // Closed tasks are kept for 1 to 365 days, and only when they are shown.
            updater.SetAsanaSettings(new AsanaSettings(
                form.SelectedWorkspace,
                form.ShowClosed,
                form.ShowClosed == true ? Math.Clamp(form.ClosedWithinDays ?? DefaultClosedWithinDays, 1, 365) : null,
                form.Assigned,
                startingTags));
            await updater.CommitAsync().ConfigureAwait(false);
        }

        // The hourly import starts with the first settings, not only at the server's next start.
        tagCombinationsScheduler.Schedule();
        longRunningTaskRunner.StartAndForget(userAccessor.User.UserId, "Asana/getTasks", "asana.gettingTasks", "asana.errorGettingTasks", null,
            tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync);

        return new ConnectionAction("save settings", multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration);
    }

    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        using (var updater = await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false))
        {
            updater.DeleteAsana();
            await updater.CommitAsync().ConfigureAwait(false);
        }

        if (multitenancySettings.Enabled)
        {
            await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(userAccessor.User.UserId).ConfigureAwait(false);
        }

        return new ConnectionAction("disconnected", null, ConnectionActionType.Api);
    }

    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);

        using (var updater = multitenancySettings.Enabled
                   ? await globalAppSettings.GetUpdaterAsync(SettingsScopes.User(userAccessor.User.UserId)).ConfigureAwait(false)
                   : await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            updater.DeleteAsana();
            await updater.CommitAsync().ConfigureAwait(false);
        }

        await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(multitenancySettings.Enabled ? userAccessor.User.UserId : null).ConfigureAwait(false);

        return new ConnectionAction("remove all", null, ConnectionActionType.Api);
    }

    /// <summary>
    /// Every user's Asana connection, or only the current user's with multitenancy.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        var users = multitenancySettings.Enabled
            ? await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userAccessor.User.UserId), cancellationToken).ConfigureAwait(false)
            : await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        foreach (var user in users)
        {
            if (globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetAsanaUser() != null)
            {
                using var userUpdater = await globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId)).ConfigureAwait(false);
                userUpdater.DeleteAsana();
                await userUpdater.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The OAuth app is always kept in the global scope.
    /// </summary>
    private async Task SaveConfigurationAsync(Configuration configuration)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        updater.SetAsanaConfiguration(configuration, ie);
        await updater.CommitAsync().ConfigureAwait(false);
    }
}
