/*
 * Makes a Windows account a server administrator. AddAdministratorAsync resolves the account,
 * either the process's current identity when no username is given or a lookup by name. It then
 * runs CreateWindowsUserAdministratorAsync inside a scoped task that supplies the user service and
 * the server role database. That step gets or creates the server user and moves it from the
 * NoUiPermissions role into the server's Administrator role. It reports Created, AlreadyExists or
 * NotFound, logging progress through a SecurityLogger that also writes to the console when asked.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

[SupportedOSPlatform("windows")]
public class WindowsSecurity : ISecurityService
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ILogger<WindowsSecurity> _logger;

    public WindowsSecurity(
        IScopedTaskRunner scopedTaskRunner,
        IWindowsUserFinder windowsUserFinder,
        ILogger<WindowsSecurity> logger)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _windowsUserFinder = windowsUserFinder;
        _logger = logger;
    }

    public async Task<AddAdministratorResult> AddAdministratorAsync(string username,
        string password,
        bool updateUserIfExists,
        bool logToConsole,
        CancellationToken cancellationToken)
    {
        var logger = new SecurityLogger(_logger, logToConsole);

        WindowsUser user;
        // A null or empty username means the account the process runs under.
        if (string.IsNullOrEmpty(username))
        {
            logger.Log(ConsoleWriterEntryType.Info, $"Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
            user = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetUserDetailsAsync);
        }
        else
        {
            logger.Log(ConsoleWriterEntryType.Info, $"Setting user {username} as server administrator.");
            user = _windowsUserFinder.Find(username);

            // An unknown login name returns NotFound before any database work starts.
            if (user == null)
            {
                logger.Log(ConsoleWriterEntryType.Info, $"Login name {username} not found.");
                return AddAdministratorResult.NotFound;
            }
            logger.Log(ConsoleWriterEntryType.Info, $"Login name {username} found.");
        }

        // The profiling scope starts after the account is resolved, so it times only the database
        // part.
        using var _ = Profiler.Task("AddAdministrator (WindowsUser)");
        // The lambda overwrites this default, and the value is read only after ExecuteAsync has
        // awaited it.
        AddAdministratorResult result = AddAdministratorResult.Created;
        await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
            async (userService, serverRoleDatabase) =>
            {
                result = await CreateWindowsUserAdministratorAsync(user, userService, serverRoleDatabase, updateUserIfExists, logger, cancellationToken);
            }, cancellationToken);
        return result;
    }

    private async Task<AddAdministratorResult> CreateWindowsUserAdministratorAsync(
        WindowsUser? windowsUser,
        IUserService userService,
        ServerRoleDatabase serverRoleDatabase,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        ResourceRoleKey adminRoleKey = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
        // A null user falls back to the current process identity only while the Administrator role
        // has no members; with any member present the result is NotFound.
        if (windowsUser == null)
        {
            var currentAdminIds = await serverRoleDatabase.GetServerRoleMembersAsync(adminRoleKey, cancellationToken).ConfigureAwait(false);
            if (currentAdminIds.Any())
            {
                return AddAdministratorResult.NotFound;
            }

            logger.Log(ConsoleWriterEntryType.Info, $"Admin does not exist. Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
            windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetUserDetailsAsync);
        }

        logger.Log(ConsoleWriterEntryType.Info, "Checking if user already exists...");
        var newAdminResult = await userService.GetOrCreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false);
        logger.Log(ConsoleWriterEntryType.Info, newAdminResult.ExistingUserFound ? "User found." : "User created.");

        // An existing user without updateUserIfExists keeps its roles and yields AlreadyExists;
        // with the flag set, its roles are reassigned below.
        if (newAdminResult.ExistingUserFound && !updateUserIfExists)
        {
            return AddAdministratorResult.AlreadyExists;
        }

        // Removal from NoUiPermissions runs before adding Administrator, so the user ends up in
        // the admin role and not in the no-UI role.
        await serverRoleDatabase.RemoveMembersAsync(
            new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId),
            cancellationToken,
            newAdminResult.ServerUser.UserId).ConfigureAwait(false);
        await serverRoleDatabase.AddMembersAsync(
            adminRoleKey,
            cancellationToken,
            newAdminResult.ServerUser.UserId).ConfigureAwait(false);

        logger.Log(ConsoleWriterEntryType.Success, $"User {newAdminResult.ServerUser.Username} successfully set as server administrator.");

        // The licence warning fires only for a newly created user that came back archived; an
        // existing archived user gets no warning.
        if (!newAdminResult.ExistingUserFound && newAdminResult.ServerUser.ActiveStatus == Shared.Users.ServerUserStatus.Archived)
        {
            logger.Log(ConsoleWriterEntryType.Warning, "User was created as archived, because all available licenses are already in use. User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");
        }

        // Created is returned both for new users and for existing users updated under
        // updateUserIfExists.
        return AddAdministratorResult.Created;
    }
}
