using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// What an administrator may do to a user in the user administration, as UsersController and
/// UserService ask UsersAllowedOperationsBuilder.
/// </summary>
public class UserAllowedOperationsTests
{
    private const int CurrentUserId = 1;

    private static IReadOnlySet<ServerUserOperation> Operations(ServerUser user, string authenticationType = "CyveTor", bool belowLicenseLimit = true) =>
        new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, CurrentUserId, belowLicenseLimit))
            .GetAllowedOperations(user);

    private static ServerUser CyveTorUser(int userId) =>
        ServerUser.CreateNew("CyveTor", $"user{userId}@example.com", $"user{userId}@example.com", "User", null, "hash", "token", "cookie", null, 0) with { UserId = userId };

    [Fact]
    public void AnActiveCyveTorUserCanBeResetRenamedArchivedAndDeletedButNotTheCallerHimself()
    {
        Assert.Equal(
            new[] { ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail, ServerUserOperation.SetPrimaryTeam, ServerUserOperation.Archive, ServerUserOperation.Rename, ServerUserOperation.Delete }.ToHashSet(),
            Operations(CyveTorUser(2)));

        var self = Operations(CyveTorUser(CurrentUserId));
        Assert.DoesNotContain(ServerUserOperation.Delete, self);
        Assert.DoesNotContain(ServerUserOperation.ResetPassword, self);
    }

    [Fact]
    public void AnArchivedUserCanBeRestoredOnlyBelowTheLicenceLimit()
    {
        var archived = CyveTorUser(2).Archive();

        Assert.Contains(ServerUserOperation.Unarchive, Operations(archived, belowLicenseLimit: true));
        var atLimit = Operations(archived, belowLicenseLimit: false);
        Assert.DoesNotContain(ServerUserOperation.Unarchive, atLimit);
        Assert.DoesNotContain(ServerUserOperation.Archive, atLimit);
    }

    [Fact]
    public void DeletedUsersAndEveryUserUnderOpenIdConnectGetNothing()
    {
        Assert.Empty(Operations(CyveTorUser(2).Delete()));
        Assert.Empty(Operations(CyveTorUser(2), authenticationType: "OpenIdConnect"));
    }

    [Fact]
    public void WindowsUsersUnderWindowsSignInGetDirectoryRefreshButNoPasswordReset()
    {
        var windowsUser = ServerUser.CreateNew("Windows", "S-1-5-21-1", @"DOMAIN\ann", "Ann", null, null, null, null, null, 0) with { UserId = 2 };

        var operations = Operations(windowsUser, authenticationType: "Windows");

        Assert.Contains(ServerUserOperation.UserDetailsFromAD, operations);
        Assert.DoesNotContain(ServerUserOperation.ResetPassword, operations);
    }
}
