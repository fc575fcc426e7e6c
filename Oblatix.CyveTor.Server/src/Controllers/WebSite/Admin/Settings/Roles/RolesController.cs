/*
 * Serves the role administration endpoints under ui-api/roles. Get lists each server role that has
 * a display order, plus a reader and an editor role for each team, with member usernames and a
 * default flag. GET edit returns one role's name, every known username and the current members.
 * POST edit turns newline-separated usernames into user ids and stores them as the role's members.
 * Under Windows authentication on Windows, usernames not yet known are looked up and created
 * first. Each action starts with the EditServerRoles check.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

[Route("ui-api/roles")]
public class RolesController : Controller
{
    public RolesController(
        IUserDatabase userDatabase,
        IUserService userService,
        ServerRoleDatabase serverRoleDatabase,
        IWindowsUserFinder windowsUserFinder,
        TeamDatabase teamDatabase,
        ResourceService resourceService,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings,
        TranslationCache translationCache)
    {
        _userDatabase = userDatabase;
        _userService = userService;
        _serverRoleDatabase = serverRoleDatabase;
        _windowsUserFinder = windowsUserFinder;
        _teamDatabase = teamDatabase;
        _resourceService = resourceService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
    }

    readonly IUserDatabase _userDatabase;
    readonly IUserService _userService;
    readonly ServerRoleDatabase _serverRoleDatabase;
    readonly IWindowsUserFinder _windowsUserFinder;
    readonly TeamDatabase _teamDatabase;
    readonly ResourceService _resourceService;
    readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    readonly GlobalAppSettings _globalAppSettings;
    readonly TranslationCache _translationCache;

    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        // The permission check comes before any data is read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);

        var teams = await _teamDatabase.GetAllAsync(cancellationToken);
        // Sorting by name here fixes the team order inside each role group, because the later
        // OrderBy on DisplayOrder is stable.
        var teamResourceKeys = teams
            .OrderBy(t => t.Name)
            .Select(t => ResourceKey.Team(t.TeamId))
            .ToArray();

        // The server key is added so that server roles get their resource name from the same
        // lookup as the teams.
        var resourceNames = await _resourceService.GetResourceNamesAsync([.. teamResourceKeys, ResourceKey.Server], cancellationToken);

        var settingsSnapshot = _globalAppSettings.GetSnapshot();

        // Order before sorting: displayable server roles, then ContentReader for each team, then
        // ContentEditor for each team. With teams Alpha and Beta, the reader rows stay Alpha then
        // Beta, and so do the editor rows. The stable sort then places whole groups by role
        // display order.
        var allResourceRoleKeys = Enumerable.Concat(
                ServerRole.All
                    .Where(r => r.DisplayOrder.HasValue)
                    .Select(r => new ResourceRoleKey(ResourceKey.Server, r.ServerRoleId)),
                teamResourceKeys.Select(rk => new ResourceRoleKey(rk, ServerRole.ContentReader.ServerRoleId)))
            .Concat(teamResourceKeys.Select(rk => new ResourceRoleKey(rk, ServerRole.ContentEditor.ServerRoleId)))
            .OrderBy(rrk => ServerRole.Get(rrk.RoleId).DisplayOrder)
            .ToArray();

        var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken);
        // Distinct means a user who belongs to several roles is fetched only once.
        var memberIds = serverRoleMembers.Select(srm => srm.MemberId).Distinct().ToArray();

        // With no role members at all, the user lookup is skipped and an empty dictionary is used.
        var members = memberIds.Length == 0
            ? []
            : (await _userDatabase.GetUsersAsync(cancellationToken, memberIds))
            .ToDictionary(u => u.UserId, u => u);

        // Only the role id is compared, not the resource. If the default is ContentReader, every
        // team's reader row is flagged.
        var defaultRoleId = settingsSnapshot.GetPermissionsDefaultServerRoleId();
        // Membership rows whose user was not found are dropped. Distinct removes a user listed
        // twice for the same role.
        var usernamesByServerRole = serverRoleMembers
            .Where(srm => members.ContainsKey(srm.MemberId))
            .GroupBy(srm => srm.ResourceRoleKey)
            .ToDictionary(g => g.Key, g => g.Select(i => i.MemberId).Distinct().Select(id => members[id].Username).ToArray());

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
            .ConfigureAwait(false);
        return new RolesModel
        {
            RoleWithUsers = allResourceRoleKeys.Select(r =>
            {
                var model = new RoleModel
                {
                    RoleId = r.Format(),
                    Name = ResourceRoleHelper.GetResourceRoleName(resourceNames.GetValueOrDefault(r.ResourceKey), r.RoleId, translation),
                    Users = usernamesByServerRole.GetValueOrDefault(r) ?? [],
                    IsDefault = r.RoleId == defaultRoleId ? true : null
                };
                return model;
            }).ToArray()
        };
    }

    [Authorize]
    [HttpGet("edit")]
    public async Task<object> Edit(string roleId, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);

        var resourceRoleKey = ResourceRoleKey.Parse(roleId);
        // Single throws unless the lookup returns exactly one name for the one key.
        var resourceName = (await _resourceService.GetResourceNamesAsync([resourceRoleKey.ResourceKey], cancellationToken)).Values.Single();

        var allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken))
            .ToDictionary(u => u.UserId, u => u);
        var memberIds = await _serverRoleDatabase.GetServerRoleMembersAsync(
            resourceRoleKey,
            cancellationToken);

        var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(memberIds), cancellationToken);
        var groupMembers = serverUsers.Select(u => u.Username).ToArray();

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        return new SaveRoleGetModel
        {
            Name = ResourceRoleHelper.GetResourceRoleName(resourceName, resourceRoleKey.RoleId, translation),
            AllUsers = [.. allUsers.Values.Select(u => u.Username).Distinct(StringComparer.OrdinalIgnoreCase).Order()],
            Users = groupMembers
        };
    }

    /// <summary>
    /// Compared against the parsed key in the POST action to guard administrator membership.
    /// </summary>
    static readonly ResourceRoleKey AdministratorResourceRoleKey = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);

    [Authorize]
    [HttpPost("edit")]
    public async Task<IActionResult> Edit(string roleId, string? selectedUsers)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);

        var resourceRoleKey = ResourceRoleKey.Parse(roleId);
        // Only the administrator server role is blocked, and only when the user service cannot
        // edit users.
        if (resourceRoleKey.Equals(AdministratorResourceRoleKey) && !_userService.CanEditUsers)
        {
            throw new InvalidOperationException("Cannot edit administrator permissions.");
        }

        int[] userIds;
        // Null or empty input sends an empty id list, which clears the role.
        if (string.IsNullOrEmpty(selectedUsers))
        {
            userIds = [];
        }
        else
        {
            // One username per line with blank lines dropped. "Bob" and "bob" count as one entry.
            var parsedUsernames = selectedUsers.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The POST action takes no token, so the lookup and the write both use
            // CancellationToken.None.
            var groupUsers = await GetServerUsersAsync(parsedUsernames, CancellationToken.None);
            userIds = [.. groupUsers.Select(x => x.UserId)];
        }

        // Usernames that resolved to no user are simply absent from userIds.
        await _serverRoleDatabase.SetMembersAsync(resourceRoleKey, CancellationToken.None, userIds);

        return Ok();

    }

    /// <summary>
    /// Maps usernames to users: it matches all stored users first, then, only under Windows
    /// authentication, adds users found through the Windows finder.
    /// </summary>
    async Task<ServerUser[]> GetServerUsersAsync(IReadOnlySet<string> parsedUsernames, CancellationToken cancellationToken)
    {
        // Contains uses the set's case-insensitive comparer, so a differently cased name still
        // matches.
        var existingUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => parsedUsernames.Contains(a.Username)).ToArray();
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // Without Windows authentication, unknown usernames are ignored.
        if (authenticationType != AppSettingsAuthenticationType.Windows)
        {
            return existingUsers;
        }

        // On a non-Windows OS nothing new is looked up. Otherwise, names not already matched
        // (ignoring case) are passed to Find, and null results are dropped.
        IUserSource[] newUsers = OperatingSystem.IsWindows()
            ? [.. parsedUsernames
                .Except(existingUsers.Select(x => x.Username).Distinct(), StringComparer.OrdinalIgnoreCase)
                .Select(_windowsUserFinder.Find)
                .Where(u => u is not null)]
            : [];

        var createdUsers = await _userService.GetOrCreateUsersAsync(newUsers, CancellationToken.None);
        // Existing users come first, followed by those returned from creation.
        return [.. existingUsers.Union(createdUsers)];
    }
}

/// <summary>
/// Response of the GET edit action: the role's display name, every username to pick from, and
/// current members.
/// </summary>
public class SaveRoleGetModel
{
    public string Name { get; set; }
    public string[] AllUsers { get; set; }
    public string[] Users { get; set; }
}
