using System.Security;
using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Teams;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// Teams in the administration: the team list and a user's teams with the primary team,
/// kept in the document database.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class TeamsTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public async Task TheTeamListShowsMembersAndExternalTeamsAndNeedsViewTeams()
    {
        var admin = await _db.AddAdministratorAsync();
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        await _db.Teams.SaveAsync(Team.CreateNew("Dev", null).SetMembers([new TeamMember(ann.UserId), new TeamMember(admin.UserId, "laptop")]));
        await _db.Teams.SaveAsync(Team.CreateNew("Sales", new TeamSource("ActiveDirectory", ReadOnlyJsonObject.Parse("""{"domainName":"corp","groupSid":"S-1-5-21-9"}""")!)));
        var handler = new GetTeamsRequestHandler(_db.Teams, _db.Container.Resolve<IAuthorizationTokenAccessor>());

        using (_db.SignIn(admin))
        {
            var teams = (await handler.Handle(new GetTeamsRequest(), CancellationToken.None)).TeamWithUsers;
            Assert.Equal([("Dev", 2, false), ("Sales", 0, true)], teams.Select(t => (t.Name, t.Count, t.IsExternal)).OrderBy(t => t.Name));
        }

        using (_db.SignIn(ann))
            await Assert.ThrowsAsync<SecurityException>(() => handler.Handle(new GetTeamsRequest(), CancellationToken.None));
    }

    [Fact]
    public async Task AUsersTeamsAreThoseWithAllHisDevicesAndAPrimaryTeamElsewhereIsNotShown()
    {
        var admin = await _db.AddAdministratorAsync();
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        var dev = await _db.Teams.SaveAsync(Team.CreateNew("Dev", null).SetMembers([new TeamMember(ann.UserId)]));
        var ops = await _db.Teams.SaveAsync(Team.CreateNew("Ops", null).SetMembers([new TeamMember(ann.UserId)]));
        await _db.Teams.SaveAsync(Team.CreateNew("Laptops", null).SetMembers([new TeamMember(ann.UserId, "laptop")]));
        var handler = new GetUserTeamsRequestHandler(_db.Container.Resolve<IAuthorizationTokenAccessor>(), _db.Users, _db.Teams);

        await _db.Users.SaveAsync(ann.SetPrimaryTeamId(ops.TeamId));
        using (_db.SignIn(admin))
        {
            var response = await handler.Handle(new GetUserTeamsRequest(ann.UserId), CancellationToken.None);
            Assert.Equal(["Dev", "Ops"], response.Teams.Select(t => t.Name));
            Assert.Equal(ops.TeamId, response.PrimaryTeamId);

            await _db.Teams.SaveAsync(ops.RemoveMember(ann.UserId));
            Assert.Null((await handler.Handle(new GetUserTeamsRequest(ann.UserId), CancellationToken.None)).PrimaryTeamId);
            Assert.Equal(dev.TeamId, Assert.Single((await handler.Handle(new GetUserTeamsRequest(ann.UserId), CancellationToken.None)).Teams).TeamId);
        }
    }
}
