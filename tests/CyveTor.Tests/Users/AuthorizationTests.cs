using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// The rights a request's user gets: UserContextFactory builds the token from the role
/// memberships, the default role, team roles and the archived state.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class AuthorizationTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    private Task<AuthorizationToken> TokenAsync(ServerUser user) =>
        _db.Container.Resolve<UserContextFactory>().CreateAsync(user).ContinueWith(t => t.Result.AuthorizationToken);

    private static ResourceRoleKey ServerRoleKey(ServerRole role) => new(ResourceKey.Server, role.ServerRoleId);

    [Fact]
    public async Task AUserWithoutRolesGetsTheDefaultRoleAndAnAdministratorGetsAdministration()
    {
        var regular = await _db.AddCyveTorUserAsync("ann@example.com");
        var admin = await _db.AddCyveTorUserAsync("boss@example.com");
        await _db.Roles.AddMembersAsync(ServerRoleKey(ServerRole.Administrator), default, admin.UserId);

        var regularToken = await TokenAsync(regular);
        Assert.True(regularToken.IsAuthorized(Operation.UiAccess));
        Assert.True(regularToken.IsAuthorized(Operation.ApiAccess));
        Assert.False(regularToken.IsAuthorized(Operation.ViewUsers));
        Assert.Throws<System.Security.SecurityException>(() => regularToken.AssertAuthorized(Operation.EditServerRoles));

        var adminToken = await TokenAsync(admin);
        Assert.True(adminToken.IsAuthorized(Operation.EditServerRoles));
        Assert.True(adminToken.IsAuthorized(Operation.EditTeams));
        Assert.False(adminToken.IsAuthorized(Operation.Everything));
    }

    [Fact]
    public async Task AnArchivedAdministratorKeepsTheAdministrationButNoApiAndAnArchivedUserKeepsNothing()
    {
        var admin = await _db.AddCyveTorUserAsync("boss@example.com");
        var regular = await _db.AddCyveTorUserAsync("ann@example.com");
        await _db.Roles.AddMembersAsync(ServerRoleKey(ServerRole.Administrator), default, admin.UserId);

        var archivedAdminToken = await TokenAsync(await _db.Users.SaveAsync(admin.Archive()));
        Assert.True(archivedAdminToken.IsAuthorized(Operation.EditTeams));
        Assert.False(archivedAdminToken.IsAuthorized(Operation.ApiAccess));

        var archivedUserToken = await TokenAsync(await _db.Users.SaveAsync(regular.Archive()));
        Assert.False(archivedUserToken.IsAuthorized(Operation.UiAccess));
    }

    [Fact]
    public async Task ATeamRoleGrantsItsRightsOnTheTeamsMembersOnly()
    {
        var editor = await _db.AddCyveTorUserAsync("editor@example.com");
        var member = await _db.AddCyveTorUserAsync("member@example.com");
        var outsider = await _db.AddCyveTorUserAsync("outsider@example.com");
        var team = await _db.Teams.SaveAsync(Team.CreateNew("Dev", null).SetMembers([new TeamMember(member.UserId)]));
        await _db.Roles.AddMembersAsync(new ResourceRoleKey(ResourceKey.Team(team.TeamId), ServerRole.ContentEditor.ServerRoleId), default, editor.UserId);

        var token = await TokenAsync(editor);
        var reader = _db.Container.Resolve<AuthorizationReader>();

        Assert.False(token.IsAuthorized(Operation.EditLeave));
        Assert.Equal([team.TeamId], token.GetAuthorizedTeamIds(Operation.EditLeave));
        Assert.True(await reader.IsAuthorizedAsync(token, member.UserId, Operation.EditLeave));
        Assert.False(await reader.IsAuthorizedAsync(token, outsider.UserId, Operation.EditLeave));
        Assert.Equal([member.UserId], (await reader.GetTargetUsersForOperationAsync(AuthorizationUser.Create(editor), Operation.ViewTimelines, CancellationToken.None)).Select(u => u.UserId));
    }

    [Fact]
    public async Task AChangedRoleMembershipShowsInTheNextToken()
    {
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        Assert.False((await TokenAsync(ann)).IsAuthorized(Operation.ViewUsers));

        await _db.Roles.SetMembersAsync(ServerRoleKey(ServerRole.ContentReader), default, ann.UserId);

        var authorized = false;
        for (var i = 0; i < 50 && !authorized; i++)
        {
            authorized = (await TokenAsync(ann)).IsAuthorized(Operation.ViewUsers);
            if (!authorized)
                await Task.Delay(20);
        }
        Assert.True(authorized);
        Assert.False((await TokenAsync(ann)).IsAuthorized(Operation.EditTeams));
    }
}
