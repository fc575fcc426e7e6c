/*
 * Makes a Windows account a server administrator. AddAdministratorAsync resolves the account,
 * taking the process's current identity when no username is given or looking the name up
 * otherwise, and then runs CreateWindowsUserAdministratorAsync inside a scoped task that supplies
 * the user service and role database. That step gets or creates the server user, moves it out of
 * the NoUiPermissions role into Administrator, and reports Created, AlreadyExists or NotFound.
 * Progress messages go through a SecurityLogger that can also write to the console.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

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

    /// <summary>
    /// An unknown username returns NotFound before any scope is opened, so no database work is done
    /// for it.
    /// </summary>
    public async Task<AddAdministratorResult> AddAdministratorAsync(
        string username,
        string password,
        bool updateUserIfExists,
        bool logToConsole,
        CancellationToken cancellationToken)
    {
        var logger = new SecurityLogger(_logger, logToConsole);

        WindowsUser? user;

        if (string.IsNullOrEmpty(username))
        {
            logger.Log(
                ConsoleWriterEntryType.Information,
                $"Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
            // The current identity is that of the server process, not of any remote caller.
            user = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetUserDetailsAsync);
        }
        else
        {
            logger.Log(ConsoleWriterEntryType.Information, $"Setting user {username} as server administrator.");
            user = _windowsUserFinder.Find(username);
            if (user == null)
            {
                logger.Log(ConsoleWriterEntryType.Information, $"Login name {username} not found.");
                return AddAdministratorResult.NotFound;
            }

            logger.Log(ConsoleWriterEntryType.Information, $"Login name {username} found.");
        }

        using (Profiler.Task("AddAdministrator (WindowsUser)"))
        {
            // The lambda writes into this local, so its value is only meaningful after
            // ExecuteAsync has been awaited.
            var result = AddAdministratorResult.Created;
            await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
                async (userService, serverRoleDatabase) => result = await CreateWindowsUserAdministratorAsync(
                    user, userService, serverRoleDatabase, updateUserIfExists,
                    logger, cancellationToken), cancellationToken);

            return result;
        }
    }

    /// <summary>
    /// Any null windowsUser falls back to the current process identity only when the Administrator
    /// role has no members; otherwise it returns NotFound.
    /// </summary>
    private async Task<AddAdministratorResult> CreateWindowsUserAdministratorAsync(
        WindowsUser? windowsUser,
        IUserService userService,
        ServerRoleDatabase serverRoleDatabase,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        var resourceRoleKey = new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);

        if (windowsUser == null)
        {
            // This lookup uses the same Administrator role key that the method later adds the user
            // to.
            var serverAdministratorUserIds = await serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken)
                .ConfigureAwait(false);

            if (serverAdministratorUserIds.Any())
            {
                return AddAdministratorResult.NotFound;
            }

            logger.Log(
                ConsoleWriterEntryType.Information,
                $"Admin does not exist. Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
            windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(),
                _windowsUserFinder.GetUserDetailsAsync);
        }

        logger.Log(ConsoleWriterEntryType.Information, "Checking if user already exists...");

        var result =
            await userService.GetOrCreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false);

        logger.Log(
            ConsoleWriterEntryType.Information,
            result.ExistingUserFound ? "User found." : "User created.");

        // An existing user with updateUserIfExists false returns AlreadyExists before any role
        // changes, so its roles stay as they were.
        if (result.ExistingUserFound && !updateUserIfExists)
        {
            return AddAdministratorResult.AlreadyExists;
        }

        // The NoUiPermissions membership is removed before Administrator is added, so the user
        // does not end up in both roles.
        await serverRoleDatabase.RemoveMembersAsync(
            new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId),
            cancellationToken,
            result.ServerUser.UserId).ConfigureAwait(false);
        await serverRoleDatabase.AddMembersAsync(
            new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId),
            cancellationToken,
            result.ServerUser.UserId).ConfigureAwait(false);

        logger.Log(ConsoleWriterEntryType.Success, $"User {result.ServerUser.Username} successfully set as server administrator.");

        // The licence warning is shown only for newly created users; an existing archived user
        // gets the role silently.
        if (result.ExistingUserFound == false
            && result.ServerUser.ActiveStatus == ServerUserActiveStatus.OutOfLicensedUsers)
        {
            logger.Log(ConsoleWriterEntryType.Warning,
                "User was created as archived, because all available licenses are already in use. User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");
        }

        // Created is returned also when an existing user was updated, so callers cannot tell the
        // two cases apart from the result.
        return AddAdministratorResult.Created;
    }
}
