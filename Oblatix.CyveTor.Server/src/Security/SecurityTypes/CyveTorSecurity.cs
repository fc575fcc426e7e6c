/*
 * Promotes an account to server administrator. It rejects an empty or non-email username, then
 * runs a scoped task that supplies IUserService and ServerRoleDatabase. Inside that task it finds
 * or creates the user, checks the password only when one will be stored, and moves the user from
 * the NoUiPermissions role to the Administrator role on the server resource. Every message goes
 * through a SecurityLogger, which can also echo to the console, and the outcome comes back as an
 * AddAdministratorResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

public class CyveTorSecurity : ISecurityService
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly TokenGenerator _tokenGenerator;
    private readonly PasswordValidator _passwordValidator;
    private readonly ILogger<CyveTorSecurity> _logger;

    public CyveTorSecurity(IScopedTaskRunner scopedTaskRunner, TokenGenerator tokenGenerator, PasswordValidator passwordValidator, ILogger<CyveTorSecurity> logger)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _tokenGenerator = tokenGenerator;
        _passwordValidator = passwordValidator;
        _logger = logger;
    }

    public async Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, bool updateUserIfExists, bool logToConsole, CancellationToken cancellationToken)
    {
        // A fresh SecurityLogger per call ties the caller's logToConsole choice to this one
        // operation.
        var logger = new SecurityLogger(_logger, logToConsole);
        if (string.IsNullOrEmpty(username))
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username required.");
            return AddAdministratorResult.InvalidUsername;
        }

        // The user is built before validation because email validation runs on CyveTorUser. The
        // password itself is checked later, and only when it will actually be stored.
        var mtUser = new CyveTorUser(username, "Admin", password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), _tokenGenerator.Generate(), _tokenGenerator.Generate());
        if (!mtUser.ValidateEmail())
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username must be a valid email address.");
            return AddAdministratorResult.InvalidUsername;
        }

        using var profiler = Profiler.Task("AddAdministrator (CyveTorUser)");
        // The lambda's outcome is handed back through this captured local, which starts as
        // Created.
        var result = AddAdministratorResult.Created;
        await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(async (userService, serverRoleDatabase) =>
        {
            result = await CreateCyvetorUserAdministratorAsync(mtUser, userService, serverRoleDatabase, updateUserIfExists, logger, cancellationToken);
        }, cancellationToken);
        return result;
    }

    /// <summary>
    /// Runs the password policy against the password and username held on the user. On failure it
    /// logs the validator's message as an error and returns false, and the caller maps that to
    /// InvalidPassword.
    /// </summary>
    private bool ValidatePasswordAsync(CyveTorUser mtUser, SecurityLogger logger)
    {
        var passwordValidation = _passwordValidator.Validate(mtUser.Password, mtUser.Username);
        if (!passwordValidation.Success)
        {
            logger.Log(ConsoleWriterEntryType.Error, passwordValidation.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns AlreadyExists, with nothing changed, only for an existing user when
    /// updateUserIfExists is false. Every other path that passes the password check ends in the
    /// role change below and returns Created, even when an existing user was only updated.
    /// </summary>
    private async Task<AddAdministratorResult> CreateCyvetorUserAdministratorAsync(CyveTorUser mtUser, IUserService userService, ServerRoleDatabase serverRoleDatabase, bool updateUserIfExists, SecurityLogger logger, CancellationToken cancellationToken)
    {
        logger.Log(ConsoleWriterEntryType.Regular, "Checking if user already exists...");
        var user = await userService.GetAsync(mtUser, cancellationToken).ConfigureAwait(false);
        if (user == null)
        {
            // A new account must carry a valid password, so the policy runs before anything is
            // written.
            if (!ValidatePasswordAsync(mtUser, logger))
            {
                return AddAdministratorResult.InvalidPassword;
            }

            user = await userService.CreateUserAsync(mtUser, cancellationToken).ConfigureAwait(false);
            // Only newly created accounts are unlocked; the existing-user branch below does not
            // unlock.
            await userService.UnlockUserAsync(mtUser, cancellationToken).ConfigureAwait(false);
            logger.Log(ConsoleWriterEntryType.Regular, "User created.");
        }
        else
        {
            logger.Log(ConsoleWriterEntryType.Regular, "User found.");
            if (!updateUserIfExists)
            {
                return AddAdministratorResult.AlreadyExists;
            }

            // A null password on an existing user keeps the current one: there is no validation
            // and no reset, but the user is still promoted below.
            if (mtUser.Password != null)
            {
                if (!ValidatePasswordAsync(mtUser, logger))
                {
                    return AddAdministratorResult.InvalidPassword;
                }

                await userService.ResetPasswordHardAsync(mtUser, cancellationToken).ConfigureAwait(false);
                logger.Log(ConsoleWriterEntryType.Regular, "User password set.");
            }
        }

        // Removal runs first, so the user ends up in Administrator and not in NoUiPermissions.
        // Both calls target the server resource, and AddMembersAsync inserts nothing if the user
        // is already an administrator.
        await serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId), cancellationToken, user.UserId).ConfigureAwait(false);
        await serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), cancellationToken, user.UserId).ConfigureAwait(false);
        logger.Log(ConsoleWriterEntryType.SuccessfulResult, $"User {user.Username} successfully set as server administrator.");
        return AddAdministratorResult.Created;
    }
}
