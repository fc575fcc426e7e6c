using System.Security;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// The administrator manages users through ui-api/users and teams through the team UI request
/// and ui-api/teams; a user without the administrator role is refused.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class UserAndTeamAdministrationTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    private Task<ServerUser> ReadAsync(int userId) =>
        _db.Users.GetAsync(UserDatabaseQuery.All.WithUserIds(userId))
            .ContinueWith(t => Assert.Single(t.Result));

    [Fact]
    public async Task TheAdministratorAddsRenamesArchivesAndDeletesAUser()
    {
        var admin = await _db.AddAdministratorAsync();
        var users = _db.Container.Resolve<UsersController>();
        using var _ = _db.SignIn(admin);

        var created = Assert.IsType<ObjectResult>(await users.Create("ann@example.com", "Ann", ServerRole.RegularUser.ServerRoleId));
        var ann = (await _db.Users.GetAllUsersAsync()).Single(u => u.Username == "ann@example.com");
        Assert.NotNull(created.Value);
        // Unlicensed, the administrator takes the one seat: the new user is created archived.
        Assert.Equal(ServerUserStatus.Archived, ann.ActiveStatus);
        Assert.Null((await users.Create("not-an-address", "X", ServerRole.RegularUser.ServerRoleId) as ObjectResult)?.Value);

        await users.RenameUser(ann.UserId, "Ann Smith");
        Assert.Equal("Ann Smith", (await ReadAsync(ann.UserId)).DisplayName);

        await _db.Users.SaveAsync((await ReadAsync(admin.UserId)).Archive());
        await users.RestorUserFromArchive(ann.UserId);
        Assert.Equal(ServerUserStatus.Inactive, (await ReadAsync(ann.UserId)).ActiveStatus);
        await users.ArchiveUser(ann.UserId, keepUserAsAdministrator: false);
        Assert.Equal(ServerUserStatus.Archived, (await ReadAsync(ann.UserId)).ActiveStatus);

        // Deleting removes the user's references, then the user itself.
        await users.Delete(ann.UserId);
        Assert.DoesNotContain(ann.UserId, (await _db.Users.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true })).Select(u => u.UserId));
    }

    [Fact]
    public async Task TheAdministratorSavesAndDeletesATeamOfTwoAndOthersAreRefused()
    {
        var admin = await _db.AddAdministratorAsync();
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        var save = _db.Container.Resolve<SaveTeamRequestHandler>();
        var teams = _db.Container.Resolve<TeamsController>();

        using (_db.SignIn(admin))
        {
            await save.Handle(new SaveTeamRequest(null, "Dev", ["boss@example.com", "ann@example.com"]), CancellationToken.None);
            var dev = Assert.Single(await _db.Teams.GetAllAsync());
            Assert.Equal([admin.UserId, ann.UserId], dev.Members.Select(m => m.UserId).Order());
            await Assert.ThrowsAnyAsync<Exception>(() => save.Handle(new SaveTeamRequest(null, "dev", []), CancellationToken.None));

            // Two devices of one name don't stop a save, and an empty selection clears the members.
            var environments = _db.Container.Resolve<TimelineEnvironmentDatabase>();
            await environments.CreateOrUpdateDeviceDisplayNameAsync("env-1", "Laptop", admin.UserId);
            await environments.CreateOrUpdateDeviceDisplayNameAsync("env-2", "Laptop", ann.UserId);
            await save.Handle(new SaveTeamRequest(dev.TeamId, "Dev", []), CancellationToken.None);
            Assert.Empty(Assert.Single(await _db.Teams.GetAllAsync()).Members);

            await teams.Delete(dev.TeamId);
            Assert.Empty(await _db.Teams.GetAllAsync());
        }

        using (_db.SignIn(ann))
        {
            await Assert.ThrowsAsync<SecurityException>(() => save.Handle(new SaveTeamRequest(null, "Ops", []), CancellationToken.None));
            await Assert.ThrowsAsync<SecurityException>(() => _db.Container.Resolve<UsersController>().Create("bob@example.com", "Bob", ServerRole.RegularUser.ServerRoleId));
            await Assert.ThrowsAsync<SecurityException>(() => _db.Container.Resolve<UsersController>().Delete(admin.UserId));
        }
    }
}
