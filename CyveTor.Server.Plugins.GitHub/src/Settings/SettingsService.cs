/*
 * Builds and processes the GitHub connection's admin configuration form and its settings form.
 * Forms are assembled from translated labels and the current settings snapshot, and submitted
 * values are turned into settings commits plus navigation actions for the client. Client
 * credentials always go to global scope. The admin user and settings go to the GetUpdaterAsync
 * scope when multitenancy is enabled and to global scope otherwise. Changing stored credentials
 * takes a confirmation round trip: the save returns a question pointing at the edit endpoint, and
 * the edit wipes users' GitHub data before saving. When no working admin token exists, the methods
 * fall back to an OAuth action whose target is a new authentication session id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.GitHub.Authentication;
using CyveTor.Server.Plugins.GitHub.DataAccess;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using CyveTor.Server.Plugins.GitHub;

namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>
/// Keeps no mutable state beyond the injected services and constants. Every method reads a fresh
/// snapshot from globalAppSettings, so it sees whatever earlier calls have committed.
/// </summary>
public class SettingsService(
    GlobalAppSettings globalAppSettings,
    AuthenticationSessionService authenticationSessionService,
    IHttpContextAccessor httpContextAccessor,
    ConnectionUrls connectionUrls,
    IE ie,
    TranslationCache translationCache,
    WebHostConfiguration configuration,
    DataAccess.DataProvider dataProvider,
    IUserDatabase userDatabase,
    TagCombinationsCache tagCombinationsCache,
    IMultitenancySettings multitenancySettings,
    IUserAccessor userAccessor,
    ILogger<SettingsService> logger,
    GitHubTagCombinationsUpdater tagCombinationsUpdater,
    LongRunningTaskRunner longRunningTaskRunner,
    StartingTagsValidator startingTagsValidator)
{
    /// <summary>
    /// Serves as the translation key for both form titles and as this plugin's source name.
    /// </summary>
    public static readonly string SourceName = "CyveTor/GitHub";
    /// <summary>
    /// These form field ids must match the keys the client sends back in SettingsForm.
    /// SettingsCheckboxFormId is also the parent id the closed-within-days input depends on.
    /// </summary>
    public static readonly string SettingsCheckboxFormId = "showClosed";
    public static readonly string SettingsCheckboxOptionFormId = "closedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsRepositoryListFormId = "repositoryList";
    public static readonly string SettingsStartingTagsFormId = "startingTags";
    public static readonly string ConfigurationHelpLink =
        "https://docs.example/docs/server/administration/configuration/github";
    public static readonly string SettingsHelpLink =
        "https://docs.example/server/administration/configuration/github#connection-settings";
    
    /// <summary>
    /// Shown in the settings form when no value is stored, and saved when closed issues are enabled
    /// but no day count is given.
    /// </summary>
    private const int DefaultClosedWithinDays = 30;

    /// <summary>
    /// Needs the current HttpContext because the redirect URI field lists request-derived URLs.
    /// Throws InvalidOperationException without it. Client id and secret are pre-filled from stored
    /// configuration, or left null when none exists.
    /// </summary>
    public async Task<ConnectionForm?> GetConfigurationFormAsync()
    {
        if (httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);

        var gitHubConfiguration = globalAppSettings.GetSnapshot().GetGitHubConfiguration(ie);

        // The title uses GetValueOrDefault while field labels use the indexer. The three actions
        // test the connection, post to configure (which reaches SaveConfigurationFormAsync), or
        // return to the connections page.
        return new ConnectionForm(
            translation.Mapper.GetValueOrDefault(SourceName) + " - " +
            translation.Mapper.GetValueOrDefault("configuration"), ConfigurationHelpLink, new ConnectionField [] {
                new ConnectionInputField(
                    "clientId",
                    ConnectionInputField.TypeString, translation.Mapper["gitHub.clientId"], 
                    null,
                    null,
                    gitHubConfiguration?.ClientId),
                new ConnectionInputField(
                    "clientSecret",
                    ConnectionInputField.TypeString,  translation.Mapper["gitHub.clientSecret"], 
                    null, 
                    null,
                    gitHubConfiguration?.ClientSecret),
                new ConnectionLabelsField(
                        "redirectUris", 
                        translation.Mapper["gitHub.redirectUris"], 
                        null, 
                        null, 
                        httpContextAccessor.HttpContext.Request.GetPossibleUrls(configuration, connectionUrls.RedirectUriEndpoint()), 
                        null,
                translation.Mapper["gitHub.redirectUrisHelp"]), 
        }, new [] {
            new ConnectionAction(translation.Mapper["gitHub.testConfiguration"], connectionUrls.ApiAction("testconnection"), ConnectionActionType.Post),
            new ConnectionAction(translation.Mapper["save"], connectionUrls.ApiAction("configure"), ConnectionActionType.Post),
            new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.ConnectionsConfiguration),
        }, 
            GitHubPlugin.IconName
            );
    }

    /// <summary>
    /// Returns the next step for the client rather than always saving. For example, stored id "a"
    /// with submitted id "b" returns a confirmation question aimed at EditConfiguration and saves
    /// nothing. Identical values are saved, then routed to adminConnect if no settings exist yet,
    /// or back to the connections page otherwise.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
        var globalConfigurataion = globalAppSettings.GetSnapshot();
        var existingConfiguration = globalConfigurataion.GetGitHubConfiguration(ie);
        var settings = globalConfigurataion.GetGitHubSettings();
        
        // With no stored secret this is a first-time setup, so no user data would be lost and no
        // confirmation is asked.
        if (existingConfiguration?.ClientSecret != null)
        {
            if (!existingConfiguration.ClientSecret.Equals(configuration.ClientSecret) ||  
                !existingConfiguration.ClientId.Equals(configuration.ClientId))
            {
                var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
                //if user edited client id or client secret as that one effects settings, tell him changes will be made
                string message = translation.Mapper.GetValueOrDefault("gitHub.saveConfigurationWarning") ??
                                 "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";

                return new ConnectionAction("from save to edit", connectionUrls.EditConfiguration(), ConnectionActionType.Post, messageQuestion: message);
            }
        }
        
        // The settings value checked below was read from the snapshot taken before this commit.
        await SaveConfigurationSync(configuration).ConfigureAwait(false);

        if (settings == null)
        {
            // if settings are not set means user has never authenticated and saved settings
            return new ConnectionAction("from save", connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get);
        }
            
        return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration);
    }
    
    /// <summary>
    /// Uses the stored admin token as a probe. A successful user-data fetch sends the client to the
    /// settings form: under My Connections when multitenant, under connection configuration
    /// otherwise. A missing token or any exception, including cancellation, is logged and leads to
    /// a fresh admin OAuth action.
    /// </summary>
    public async Task<ConnectionAction> CheckIfAdminConnectionOk(CancellationToken cancellationToken = default)
    {
        try
        {
            var globalConfiguration = globalAppSettings.GetSnapshot();
            var user = globalConfiguration.GetGitHubAdminUser(ie);
            if (user?.AccessToken != null)
            {
                // The returned user is discarded; only whether the call throws matters here.
                await dataProvider.GeUserDataAsync(user.AccessToken, cancellationToken).ConfigureAwait(false);
                
                return new ConnectionAction("Settings", 
                    multitenancySettings.Enabled ? connectionUrls.MyConnectionsForm("settings") : connectionUrls.ConnectionsConfigurationForm("settings"));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking GitHub admin user");
        }

        return GetOAuthUriAction(isAdminSession: true);
    }
    
    /// <summary>
    /// Wraps the session id from GetOAuthUri in a Get action, so the client navigates using that id
    /// as its target.
    /// </summary>
    public ConnectionAction GetOAuthUriAction(bool isAdminSession)
    {
        return new ConnectionAction("OAuthUri", GetOAuthUri(isAdminSession), ConnectionActionType.Get);
    }

    /// <summary>
    /// Throws InvalidOperationException without an HttpContext. Throws ArgumentException when
    /// client id or secret is missing, so an OAuth flow never starts unconfigured. Despite the
    /// name, the returned string is the session id from StartSession.
    /// </summary>
    public string GetOAuthUri(bool isAdminSession)
    {
        if (httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var configuration = globalAppSettings.GetSnapshot().GetGitHubConfiguration(ie);
        
        if (configuration?.ClientId == null || configuration.ClientSecret == null)
        {
            throw new ArgumentException("Configuration for GitHub not set");
        }
        
        // default redirect uri can be overwritten by settings
        var redirectUrl = configuration.RedirectUri ?? httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(connectionUrls.RedirectUriEndpoint());

        // The record 'with' expression gives the session its own copy of the configuration with
        // the resolved redirect, leaving stored configuration unchanged.
        var session = new AuthenticationSession(configuration with {RedirectUri = redirectUrl}, isAdminSession);

        var sessionId = authenticationSessionService.StartSession(session);

        return sessionId;
    }

    /// <summary>
    /// Fetches the user with the token first, so an invalid token throws before anything is
    /// written. Multitenant setups store both the admin user and the GitHub user in the
    /// GetUpdaterAsync scope. Single-tenant setups store only the admin user globally.
    /// </summary>
    public async Task SaveAdminAccessTokenAsync(string accessToken)
    {
        var user = await dataProvider.GeUserDataAsync(accessToken, CancellationToken.None).ConfigureAwait(false);

        var updater = multitenancySettings.Enabled
            ? await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
            // for single tenant setup admin user is per global
            : await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        
        try
        {
            updater.SetGitHubAdminUser(new AdminUser(user.Username, accessToken), ie);

            if (multitenancySettings.Enabled)
            {
                updater.SetGitHubUser(user);
            }
            
            await updater.CommitAsync();
        }
        finally
        {
            // Disposal runs even if SetGitHubAdminUser or CommitAsync throws.
            updater.Dispose();
        }
    }
    

    // get user data and save it to user settings
    public async Task GetAndSaveUsersDataAsync(string accessToken)
    {
        // Only the fetched user is passed to SetGitHubUser. The token itself is used just for the
        // fetch, and no admin user is written.
        var user = await dataProvider.GeUserDataAsync(accessToken, CancellationToken.None).ConfigureAwait(false);
        
        // save to user setting because user is not admin
        var updater = await globalAppSettings
            .GetUpdaterAsync()
            .ConfigureAwait(false);

        try
        {
            updater.SetGitHubUser(user);
            await updater.CommitAsync();
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// Runs after the user confirms the warning from SaveConfigurationFormAsync. User data is
    /// removed before the new credentials are saved. It always continues to adminConnect, because
    /// authentication is needed again whatever settings existed.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        
        await SaveConfigurationSync(configuration).ConfigureAwait(false);

        return new ConnectionAction("from save", connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get);
    }

    /// <summary>
    /// Deletes users' GitHub data first, then configuration and tag combinations. It returns a
    /// Delete action with no target.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);

        await RemoveConfigurationAsync().ConfigureAwait(false);

        return new ConnectionAction("remove all", null, ConnectionActionType.Delete);
    }
    
        // prepare setting form fields
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        var gitHubSettings = globalAppSettings.GetSnapshot().GetGitHubSettings();
        var gitHubUser = globalAppSettings.GetSnapshot().GetGitHubAdminUser(ie);
        
        try
        {
            // if user deleted configuration, we have to show him empty settings form API message
            if (gitHubUser?.AccessToken != null)
            {
                // Stored repository ids become a HashSet for per-repository lookups; this is null
                // when no settings or ids are stored. The full repository list is materialised
                // here because it feeds both the options and the checked ids.
                var gitHubSettingsSelections = await GetGitHubSettingsAsync(gitHubSettings?.RepositoryIds?.ToHashSet(), cancellationToken)
                    .ToArrayAsync(cancellationToken);
                
                // Every repository becomes an option labelled with its full name, while the next
                // statement keeps only the ids marked IsChecked.
                var gitHubSettingOptions = gitHubSettingsSelections.Select(setting => new ConnectionOption(setting.FullName, setting.Id))
                    .ToArray();

                var checkedGitRepositories = gitHubSettingsSelections
                    .Where(x => x.IsChecked)
                    .Select(x => x.Id)
                    .ToArray();

                var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);

                // Fields show stored values or defaults. Closed issues default to "no", days to
                // 30, and issues to assigned-only. Starting tags default to "GitHub" only when no
                // settings exist at all; stored settings with null tags show an empty field. The
                // closed-days input declares SettingsCheckboxFormId as its parent, and the
                // assigned option's label differs between multitenant and single-tenant setups.
                var connectionForm = new ConnectionForm (translation.Mapper[SourceName] + " - " + translation.Mapper.GetValueOrDefault("settings"), SettingsHelpLink,
                    new ConnectionField[]
                    {
                        new ConnectionLabelsField(
                            "adminUser",
                            translation.Mapper["gitHub.authenticatedUser"],
                            null,
                            null,
                            new[]{gitHubUser.Username} ,
                            new ConnectionAction(translation.Mapper["gitHub.changeUser"], connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get),
                            translation.Mapper["gitHub.authenticatedUserHelp"]),
                        new ConnectionMultiSelect(
                            SettingsRepositoryListFormId,
                            translation.Mapper["gitHub.availableRepos"], 
                            null,
                            null,
                            gitHubSettingOptions,
                            checkedGitRepositories,
                            translation.Mapper["gitHub.reposSettingHelp"]),
                        new ConnectionRadio(
                            SettingsCheckboxFormId,
                            translation.Mapper["gitHub.issuesClosedWithinDays"],
                            null,
                            null,
                            new []{   
                                new ConnectionOption(translation.Mapper["yes"], true),
                                new ConnectionOption(translation.Mapper["no"], false),
                            },
                            @checked: gitHubSettings?.ShowClosed ?? false ), 
                        new ConnectionInputField(
                            SettingsCheckboxOptionFormId,
                            ConnectionInputField.TypeNumber, 
                            translation.Mapper["gitHub.closedWithinDays"], 
                            SettingsCheckboxFormId,
                            true,
                            gitHubSettings?.ClosedWithinDays == null ? DefaultClosedWithinDays.ToString() : gitHubSettings.ClosedWithinDays.ToString()
                            ), 
                        new ConnectionRadio(
                            SettingsAssignedFormId,
                            translation.Mapper["gitHub.showIssues"],
                            null,
                            null,
                            new []{   
                                new ConnectionOption(translation.Mapper["gitHub.all"], false),
                                new ConnectionOption(translation.Mapper.GetValueOrDefault(multitenancySettings.Enabled ? "gitHub.assignedToMe" : "gitHub.assignedToUser")!, true),
                            },
                            @checked: gitHubSettings?.AssignedOnly ?? true),
                        new ConnectionInputField(
                            SettingsStartingTagsFormId,
                            ConnectionInputField.TypeString,
                            translation.Mapper["gitHub.startingTags"], 
                            null,
                            null,
                            gitHubSettings != null ? 
                                gitHubSettings.StartingTags == null ? null : string.Join(", ", gitHubSettings.StartingTags)
                                : "GitHub"
                         ),
                    }, new []
                    { 
                        new ConnectionAction(translation.Mapper["save"], connectionUrls.ApiAction("settings"), ConnectionActionType.Post),
                        new ConnectionAction(translation.Mapper["cancel"], multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration), 
                    }, 
                    GitHubPlugin.IconName
                    );

                return connectionForm;
            }
        }
        catch (Exception ex)
        {
            // Any failure while listing repositories or building the form is logged and falls
            // through to the OAuth action below.
            logger.LogError(ex, "Error checking GitHub admin user");
        }

        return GetOAuthUriAction(isAdminSession: true);
    }

    /// <summary>
    /// Starting tags are validated before anything is written. On failure it returns an action
    /// carrying a form error on the starting tags field with a translated message, and no settings
    /// change.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
        
        if (!ValidateStartingTags(form.StartingTags, out string? errorTranslationKey))
        {
            return new ConnectionAction("settings error", null, null, formErrors: [
                new ConnectionFormError(SettingsStartingTagsFormId, translation.Mapper[errorTranslationKey])]
            );
        }
        
        // if multitenant setup, settings are saved in user settings, if not, they are saved in global settings
        var updater = multitenancySettings.Enabled
            ? await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
            // for single tenant setup settings are saved in global settings
            : await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        
        try
        {
            // The closed-days value is kept only when ShowClosed is true, and is then clamped to
            // 1..365. For example, null becomes 30, 400 becomes 365, 0 becomes 1, and 45 stays 45.
            // When ShowClosed is false or null, the stored value is null.
            updater.SetGitHubSettings(new GitHubSettings(
                form.RepositoryList,
                form.ShowClosed,
                form.ShowClosed == true ?
                    form.ClosedWithinDays is null ?
                            DefaultClosedWithinDays:
                            form.ClosedWithinDays > 365 ?
                                365 :
                                form.ClosedWithinDays < 1 ?
                                    1 :
                                    form.ClosedWithinDays
                        : null,
                form.Assigned,
                StartingTags: PluginStartingTagsHelper.SplitStringOrNull(form.StartingTags)
            ));
            // The background refresh below starts only after a successful commit; if CommitAsync
            // throws, no task is started.
            await updater.CommitAsync().ConfigureAwait(false);
            
            StartAndForget();
            
            return new ConnectionAction("save settings", multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration);
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// Returns true without the validator when settings already exist with no starting tags and the
    /// new input also splits to null. Every other case is decided by startingTagsValidator for this
    /// plugin's id, whose error key becomes the translation key.
    /// </summary>
    private bool ValidateStartingTags(string? startingTags, [NotNullWhen(false)]out string? errorTranslationKey)
    {
        errorTranslationKey = null;
        
        var existingSettings = globalAppSettings.GetSnapshot().GetGitHubSettings();
        var newTags = PluginStartingTagsHelper.SplitStringOrNull(startingTags);

        if (existingSettings != null && existingSettings.StartingTags == null && newTags == null)
        {
            return true;
        }
        
        if (startingTagsValidator.Validate(GitHubPlugin.Id, newTags, out string? errorKey))
        {
            return true;
        }

        errorTranslationKey = errorKey;
        
        return false;
    }
    
    /// <summary>
    /// Runs tag-combination initialisation for the tenant as a long-running task tied to the
    /// current user id. The translation keys supply its progress and error messages.
    /// </summary>
    private void StartAndForget()
    {
        longRunningTaskRunner.StartAndForget(userAccessor.User.UserId, "GitHub/getIssues", "gitHub.gettingIssues", "gitHub.errorGettingIssues", null, tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync);
    }

    /// <summary>
    /// When multitenant, only the current user's GitHub data is removed; otherwise every user's
    /// data is. Each user gets a separate commit, so a failure part way leaves earlier users
    /// already cleared.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        var users = multitenancySettings.Enabled ? 
            // if multitenancy is enabled, we want to delete current users settings only
            await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userAccessor.User.UserId), cancellationToken) :
            await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        
        foreach (var user in users)
        {
            // Users without a stored GitHub user are skipped, so no updater is opened or committed
            // for them.
            if (globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetGitHubUser() != null)
            {
                using (var userUpdater = await globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId)))
                {
                    userUpdater.DeleteGitHub();
                    await userUpdater.CommitAsync().ConfigureAwait(false);
                }
            }
        }
    }
    /// <summary>
    /// Removes the GitHub section from the GetUpdaterAsync scope. The user's cached and stored tag
    /// combinations are deleted only when multitenancy is enabled.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        var updater = await globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);

        try
        {
            updater.DeleteGitHub();
            await updater.CommitAsync().ConfigureAwait(false);

            if (multitenancySettings.Enabled)
            {
                await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(userAccessor.User.UserId).ConfigureAwait(false);
            }

            return new ConnectionAction("disconnected", null, ConnectionActionType.Delete);
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// Always writes to global scope, whether or not multitenancy is enabled. It is awaited like
    /// the other async methods.
    /// </summary>
    private async Task SaveConfigurationSync(Configuration configuration)
    {
        var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        try
        {
            updater.SetGitHubConfiguration(configuration, ie);
            
            await updater.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            updater.Dispose();
        }
    }

    /// <summary>
    /// When multitenant, it targets the current user's scope explicitly; otherwise global scope.
    /// Tag combinations are then deleted for that user id, or with a null id in the single-tenant
    /// case.
    /// </summary>
    private async Task RemoveConfigurationAsync()
    {
        var updater = multitenancySettings.Enabled
            ? await globalAppSettings.GetUpdaterAsync(SettingsScopes.User(userAccessor.User.UserId)).ConfigureAwait(false)
            // for single tenant setup settings are saved in global settings
            : await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        try
        {
            updater.DeleteGitHub();
            await updater.CommitAsync().ConfigureAwait(false);

            await tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(multitenancySettings.Enabled ? userAccessor.User.UserId : null)
                .ConfigureAwait(false);
        }
        finally
        {
            updater.Dispose();
        }
    }
    
    /// <summary>
    /// Streams the repositories the data provider returns, mapped to SettingsRepository. When
    /// stored ids exist, IsChecked is set from them. For example, ids {5, 7} and repositories 5 and
    /// 6 yield 5 checked and 6 unchecked. With null or empty ids, items keep IsChecked as
    /// CreateFromRepo set it.
    /// </summary>
    private async IAsyncEnumerable<SettingsRepository> GetGitHubSettingsAsync(HashSet<long>? selectedRepositoryIds, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        bool preMarkSelectedRepositoryIds = !selectedRepositoryIds.IsNullOrEmpty();
        
        await foreach (var repository in dataProvider.GetRepositoriesAsync(cancellationToken).ConfigureAwait(false))
        {
            var repositoryFormat = SettingsRepository.CreateFromRepo(repository);
                
            // if user had configured repositories, only mark configured
            if (preMarkSelectedRepositoryIds)
            {
                // The flag is true only when the set is non-null and non-empty, which is why the
                // null-forgiving operator is used here.
                yield return repositoryFormat with { IsChecked = selectedRepositoryIds!.Contains(repositoryFormat.Id) };
                continue;
            }

            yield return repositoryFormat;

        }
    }
}
