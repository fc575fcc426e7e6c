/*
 * Serves the role-administration UI under ui-api/roles with three actions: a listing of every role
 * and its member usernames, an edit form for one role, and a post that sets a role's members.
 * Every action first asserts the caller may edit server roles. A role is keyed by a resource (the
 * server or a team) plus a server role id. The server gets each server role that has a display
 * order, and each team gets only the content reader and content editor roles. The post turns the
 * posted usernames into user ids and passes the id list to SetMembersAsync; when Windows
 * authentication is configured, it first resolves unknown names through the Windows user finder.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

[Route("ui-api/roles")]
public class RolesController : Controller
{
  /// <summary>
  /// The server-wide Administrator role; the Edit post refuses to change its members unless the
  /// user service can edit users.
  /// </summary>
  private static readonly ResourceRoleKey AdministratorResourceRoleKey = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
  private readonly IUserDatabase _userDatabase;
  private readonly IUserService _userService;
  private readonly ServerRoleDatabase _serverRoleDatabase;
  private readonly IWindowsUserFinder _windowsUserFinder;
  private readonly TeamDatabase _teamDatabase;
  private readonly ResourceService _resourceService;
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
  private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
  private readonly GlobalAppSettings _globalAppSettings;
  private readonly TranslationCache _translationCache;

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

  [Authorize]
  [HttpGet]
  [Route("")]
  public async Task<object> Get(CancellationToken cancellationToken)
  {
    this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);

    var teams = await this._teamDatabase.GetAllAsync(cancellationToken);
    // Teams are sorted by name first, and LINQ's OrderBy is stable, so the later sort by display
    // order keeps team rows in name order within each role.
    var teamResourceKeys = teams
      .OrderBy((Team a) => a.Name)
      .Select((Team a) => ResourceKey.Team(a.TeamId))
      .ToArray();
    // The server key is appended so that server-level roles get a resource name alongside the team
    // roles.
    var resourceNames = await this._resourceService.GetResourceNamesAsync([.. teamResourceKeys, ResourceKey.Server], cancellationToken);
    var settingsSnapshot = this._globalAppSettings.GetSnapshot();
    // Example: 3 server roles with a display order and 2 teams give 3 + 2 reader + 2 editor = 7
    // keys, which are then ordered by each role's display order.
    var allResourceRoleKeys = ServerRole.All
      .Where((ServerRole a) => a.DisplayOrder.HasValue)
      .Select((ServerRole a) => new ResourceRoleKey(ResourceKey.Server, a.ServerRoleId))
      .Concat(teamResourceKeys.Select((ResourceKey a) => new ResourceRoleKey(a, ServerRole.ContentReader.ServerRoleId)))
      .Concat(teamResourceKeys.Select((ResourceKey a) => new ResourceRoleKey(a, ServerRole.ContentEditor.ServerRoleId)))
      .OrderBy((ResourceRoleKey a) => ServerRole.Get(a.RoleId).DisplayOrder)
      .ToArray();
    var serverRoleMembers = await this._serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken);
    // Ids are made distinct so each user is fetched once even when they hold several roles; with
    // no members, the user query is skipped and an empty dictionary is used.
    int[] memberIds = serverRoleMembers.Select((ServerRoleMember a) => a.MemberId).Distinct().ToArray();
    Dictionary<int, ServerUser> members = memberIds.Length == 0
      ? []
      : (await this._userDatabase.GetUsersAsync(cancellationToken, memberIds)).ToDictionary((ServerUser a) => a.UserId, (ServerUser a) => a);
    // IsDefault below compares only the role id, whatever the resource.
    int defaultRoleId = settingsSnapshot.GetPermissionsDefaultServerRoleId();
    // Memberships whose user was not returned are filtered out first, so the members[d] lookup
    // cannot miss; ids are deduplicated per role before being mapped to usernames.
    var usernamesByServerRole = serverRoleMembers
      .Where((ServerRoleMember a) => members.ContainsKey(a.MemberId))
      .GroupBy((ServerRoleMember a) => a.ResourceRoleKey)
      .ToDictionary((IGrouping<ResourceRoleKey, ServerRoleMember> a) => a.Key, (IGrouping<ResourceRoleKey, ServerRoleMember> a) => a.Select((ServerRoleMember c) => c.MemberId).Distinct().Select((int d) => members[d].Username)
        .ToArray());
    var translation = await this._translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
    return new RolesModel()
    {
      RoleWithUsers = allResourceRoleKeys.Select((ResourceRoleKey a) =>
      {
        // RoleId is the formatted key that Edit parses back. Roles with no members get an empty
        // array, and IsDefault is either true or null, never false.
        return new RoleModel()
        {
          RoleId = a.Format(),
          Name = ResourceRoleHelper.GetResourceRoleName(resourceNames.GetValueOrDefault(a.ResourceKey), a.RoleId, translation),
          Users = usernamesByServerRole.GetValueOrDefault(a) ?? [],
          IsDefault = a.RoleId == defaultRoleId ? true : null
        };
      }).ToArray()
    };
  }

  [Authorize]
  [HttpGet]
  [Route("edit")]
  public async Task<object> Edit(string roleId, CancellationToken cancellationToken)
  {
    this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);
    var resourceRoleKey = ResourceRoleKey.Parse(roleId);

    var resourceNames = await this._resourceService.GetResourceNamesAsync([resourceRoleKey.ResourceKey], cancellationToken);
    // Exactly one resource was requested; Single() throws if the result holds zero or several
    // names.
    string resourceName = resourceNames.Values.Single();
    Dictionary<int, ServerUser> allUsers = (await this._userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary((ServerUser a) => a.UserId, (ServerUser a) => a);
    int[] groupMemberIdUserIds = await this._serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken);
    var groupMembers = (await this._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(groupMemberIdUserIds), cancellationToken)).Select((ServerUser a) => a.Username).ToArray();
    var translation = await this._translationCache.GetTranslationAsync(false, cancellationToken);
    return new SaveRoleGetModel()
    {
      Name = ResourceRoleHelper.GetResourceRoleName(resourceName, resourceRoleKey.RoleId, translation),
      AllUsers = allUsers.Values.Select((ServerUser a) => a.Username).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray(),
      Users = groupMembers
    };
  }

  [Authorize]
  [HttpPost]
  [Route("edit")]
  public async Task<IActionResult> Edit(string roleId, string selectedUsers)
  {
    this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);
    var resourceRoleKey = ResourceRoleKey.Parse(roleId);

    // The check runs before any lookup or write, so a refused request changes nothing.
    if (resourceRoleKey.Equals(AdministratorResourceRoleKey) && !this._userService.CanEditUsers)
    {
      throw new InvalidOperationException("Cannot edit administrator permissions.");
    }

    int[] selectedServerUserIds;
    // Null or empty input still reaches SetMembersAsync, as an empty id list.
    if (String.IsNullOrEmpty(selectedUsers))
    {
      selectedServerUserIds = [];
    }
    else
    {
      // One username per line, with blank lines dropped. The set's comparer ignores case, so the
      // later Contains and Except checks also ignore it. Example: "Ann\nann\n\nBob" becomes {Ann,
      // Bob}.
      IReadOnlySet<string> parsedUsernames = StringExtensions.SplitIntoLines(selectedUsers, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
      // This action takes no token, so CancellationToken.None is passed to the lookup and the
      // write.
      ServerUser[] users = await this.GetServerUsersAsync(parsedUsernames, CancellationToken.None);
      selectedServerUserIds = users.Select((ServerUser user) => user.UserId).ToArray();
    }

    await this._serverRoleDatabase.SetMembersAsync(resourceRoleKey, CancellationToken.None, selectedServerUserIds);
    return base.Ok();
  }

  /// <summary>
  /// Resolves usernames to users, first by a case-insensitive match against all stored users. Names
  /// that match no existing user or Windows account are left out of the result without any error.
  /// </summary>
  private async Task<ServerUser[]> GetServerUsersAsync(IReadOnlySet<string> parsedUsernames, CancellationToken cancellationToken)
  {
    ServerUser[] allUsers = await this._userDatabase.GetAllUsersAsync(cancellationToken);
    ServerUser[] allSelectedUsers = allUsers.Where((a) => parsedUsernames.Contains(a.Username)).ToArray();
    // Without Windows authentication, only existing users can be selected.
    if (this._globalAppSettings.GetSnapshot().AuthenticationType() != "Windows")
    {
      return allSelectedUsers;
    }

    // Only names without an existing user go to the Windows finder, and names it cannot find
    // (null) are dropped. On a non-Windows host the list is empty, so GetOrCreateUsersAsync is
    // given nothing to resolve.
    var usernamesForUpdate = OperatingSystem.IsWindows() ?
      parsedUsernames
        .Except(allSelectedUsers.Select(v => v.Username).Distinct(), StringComparer.OrdinalIgnoreCase)
        .Select(this._windowsUserFinder.Find)
        .Where((a) => a != null)
        .Cast<IUserSource>()
        .ToArray() :
      [];
    ServerUser[] updatedUsers = await this._userService.GetOrCreateUsersAsync(usernamesForUpdate, CancellationToken.None);
    // Union removes duplicates according to ServerUser's equality while merging the existing users
    // with those from the user service.
    return allSelectedUsers.Union(updatedUsers).ToArray();
  }
}
