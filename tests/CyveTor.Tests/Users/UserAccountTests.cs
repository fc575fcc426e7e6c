using Autofac;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// Accounts through UserService as the server joins it: the administrator added at start, the
/// set-password link of a new user and the forgotten password, the licence's user limit in the
/// user administration and the hourly clean-up of expired password resets.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class UserAccountTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    private Task<ServerUser?> FindAsync(string email) => _db.UserService.GetAsync(new CyveTorUser(email));

    [Fact]
    public async Task AddAdminCreatesAnAdministratorWhoCanSignInAndRefusesBadInput()
    {
        var arguments = new ServerStartupArguments(["addadmin", "-u", "admin@example.com", "-p", "Secret-Pass1"]);
        var startup = new AddAdministratorStartupService(_db.Container.Resolve<SecurityServiceFactory>(), arguments,
            _db.Container.Resolve<Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings>(), Microsoft.Extensions.Logging.Abstractions.NullLogger<AddAdministratorStartupService>.Instance);

        Assert.Equal(StartupServiceStartResult.Started, await startup.StartAsync(CancellationToken.None));

        var admin = (await FindAsync("admin@example.com"))!;
        Assert.Equal(ServerUserStatus.Active, admin.ActiveStatus);
        Assert.True(_db.Container.Resolve<PasswordHasher>().VerifyHashedPassword(admin.Password, "Secret-Pass1"));
        Assert.Equal([admin.UserId], await _db.Roles.GetServerRoleMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), default));

        var security = _db.Container.Resolve<SecurityServiceFactory>().Create();
        Assert.Equal(AddAdministratorResult.InvalidUsername, await security.AddAdministratorAsync("admin", "Secret-Pass1", true, false, default));
        Assert.Equal(AddAdministratorResult.InvalidPassword, await security.AddAdministratorAsync("other@example.com", "short", true, false, default));
        Assert.Equal(AddAdministratorResult.AlreadyExists, await security.AddAdministratorAsync("admin@example.com", "Other-Pass2", false, false, default));
        Assert.Equal(AddAdministratorResult.Created, await security.AddAdministratorAsync("admin@example.com", "Other-Pass2", true, false, default));
        Assert.True(_db.Container.Resolve<PasswordHasher>().VerifyHashedPassword((await FindAsync("admin@example.com"))!.Password, "Other-Pass2"));
    }

    [Fact]
    public async Task ANewUserIsLockedUntilTheSetPasswordLinkIsUsedAndAForgottenPasswordIsResetWithItsSecret()
    {
        var service = _db.UserService;
        var created = await service.CreateUserAsync(service.CreateUserSource("ann@example.com", "Ann", lockSecret: "link-secret"));
        Assert.Equal(ServerUserStatus.Inactive, created.ActiveStatus);
        Assert.Equal("link-secret", EncryptionHelper.Decrypt(created.LockSecret));

        Assert.Null(await service.UnlockUserAsync(new CyveTorUser("ann@example.com", "Ann", "Secret-Pass1", "t", "c", LockSecret: "wrong"), default));
        var unlocked = (await service.UnlockUserAsync(new CyveTorUser("ann@example.com", "Ann", "Secret-Pass1", "t", "c", LockSecret: "link-secret"), default))!;
        Assert.Equal(ServerUserStatus.Active, unlocked.ActiveStatus);
        Assert.Null(unlocked.LockSecret);

        var forgotten = (await service.ForgetPasswordAsync(new CyveTorUser("ann@example.com", "reset-secret", DateTime.Now), default))!;
        Assert.Equal("reset-secret", EncryptionHelper.Decrypt(forgotten.PasswordResetSecret));
        Assert.Null(await service.ResetPasswordAsync(new CyveTorUser("ann@example.com", "Ann", "New-Pass22", "t2", "c2", PasswordResetSecret: "guess"), default));
        var reset = (await service.ResetPasswordAsync(new CyveTorUser("ann@example.com", "Ann", "New-Pass22", "t2", "c2", PasswordResetSecret: "reset-secret"), default))!;
        Assert.Null(reset.PasswordResetSecret);
        Assert.True(_db.Container.Resolve<PasswordHasher>().VerifyHashedPassword(reset.Password, "New-Pass22"));
        Assert.Equal("t2", EncryptionHelper.Decrypt(reset.Token));
    }

    [Fact]
    public async Task WithoutALicenceOnlyOneUserIsActiveAndTheNextOnesAreCreatedArchived()
    {
        var service = _db.UserService;
        var first = await service.CreateUserAsync(service.CreateUserSource("boss@example.com", "Boss", lockSecret: "s1"));
        Assert.Equal(ServerUserStatus.Inactive, first.ActiveStatus);
        Assert.False(await service.IsUserCountBelowLicenseLimitAsync());

        var second = await service.CreateUserAsync(service.CreateUserSource("ann@example.com", "Ann", lockSecret: "s2"));
        Assert.Equal(ServerUserStatus.Archived, second.ActiveStatus);
        Assert.DoesNotContain(ServerUserOperation.Unarchive, await service.GetAllowedOperationsAsync(second, first.UserId));
    }

    [Fact]
    public async Task ExpiredPasswordResetsAreCleanedUp()
    {
        var service = _db.UserService;
        var old = await _db.AddCyveTorUserAsync("old@example.com");
        var fresh = await _db.AddCyveTorUserAsync("fresh@example.com");
        await service.ForgetPasswordAsync(new CyveTorUser("old@example.com", "old-secret", DateTime.Now.AddHours(-25)), default);
        await service.ForgetPasswordAsync(new CyveTorUser("fresh@example.com", "fresh-secret", DateTime.Now.AddHours(-23)), default);

        await service.RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Null((await _db.Users.GetUserAsync(old.UserId))!.PasswordResetSecret);
        Assert.NotNull((await _db.Users.GetUserAsync(fresh.UserId))!.PasswordResetSecret);
    }
}
