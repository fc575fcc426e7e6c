/*
 * Adds or promotes a user to server administrator. AddAdministratorAsync rejects an empty
 * username, builds a CyveTorUser with four generated tokens and requires the username to be a
 * valid email. It then runs CreateCyvetorUserAdministratorAsync inside a scoped task that supplies
 * the user service and the server role database. That method creates or optionally updates the
 * user, checks passwords with the injected validator, and moves the user from the NoUiPermissions
 * role to Administrator. Each call builds its own SecurityLogger, so its messages can also go to
 * the console.
 */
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

    public CyveTorSecurity(IScopedTaskRunner scopedTaskRunner, TokenGenerator tokenGenerator,
        PasswordValidator passwordValidator, ILogger<CyveTorSecurity> logger)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _tokenGenerator = tokenGenerator;
        _passwordValidator = passwordValidator;
        _logger = logger;
    }

    public async Task<AddAdministratorResult> AddAdministratorAsync(
        string username, string? password, bool updateUserIfExists, bool logToConsole, CancellationToken cancellationToken)
    {
        // Wraps the injected logger so that every message from this call is also written to the
        // console when logToConsole is true.
        var logger = new SecurityLogger(_logger, logToConsole);

        // The empty check runs first, so a blank name never reaches token generation or the email
        // check.
        if (string.IsNullOrEmpty(username))
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username required.");
            return AddAdministratorResult.InvalidUsername;
        }

        // The role string is "Admin" and each of the four tokens is a separate Generate call. The
        // password may be null; for an existing user that leaves the stored password unchanged.
        var mtUser = new CyveTorUser(
            username,
            "Admin",
            password,
            _tokenGenerator.Generate(),
            _tokenGenerator.Generate(),
            _tokenGenerator.Generate(),
            _tokenGenerator.Generate());

        if (!mtUser.ValidateEmail())
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username must be a valid email address.");
            return AddAdministratorResult.InvalidUsername;
        }

        using var profiler = Profiler.Task("AddAdministrator (CyveTorUser)");

        // The lambda overwrites result with the inner method's outcome, and that value is what
        // this method returns.
        var result = AddAdministratorResult.Created;
        await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
            async (userService, serverRoleDatabase) => 
                result = await CreateCyvetorUserAdministratorAsync(
                    mtUser, userService, serverRoleDatabase, updateUserIfExists, logger, cancellationToken), 
            cancellationToken);
        return result;
    }

    private bool ValidatePasswordAsync(CyveTorUser user, SecurityLogger logger)
    {
        // The username is passed to the validator alongside the password.
        var passwordValidatorResult = _passwordValidator.Validate(user.Password, new[] { user.Username });

        if (!passwordValidatorResult.Success)
        {
            logger.Log(ConsoleWriterEntryType.Error, passwordValidatorResult.Message);
            return false;
        }

        return true;
    }

    private async Task<AddAdministratorResult> CreateCyvetorUserAdministratorAsync(
        CyveTorUser mtUser, IUserService userService,
        ServerRoleDatabase serverRoleDatabase, bool updateUserIfExists,
        SecurityLogger logger, CancellationToken cancellationToken)
    {
        logger.Log(ConsoleWriterEntryType.Information, "Checking if user already exists...");
        var user = await userService.GetAsync(mtUser, cancellationToken).ConfigureAwait(false);
        // For a new user, the password is validated before creation, so a rejected password
        // returns InvalidPassword and no account is created. After creation, the account is
        // unlocked.
        if (user == null)
        {
            if (!ValidatePasswordAsync(mtUser, logger))
                return AddAdministratorResult.InvalidPassword;

            user = await userService.CreateUserAsync(mtUser, cancellationToken).ConfigureAwait(false);
            await userService.UnlockUserAsync(mtUser, cancellationToken).ConfigureAwait(false);
            logger.Log(ConsoleWriterEntryType.Information, "User created.");
        }
        else
        {
            logger.Log(ConsoleWriterEntryType.Information, "User found.");
            // An existing user is left untouched unless updateUserIfExists is set. With it, a
            // non-null password is validated and then hard-reset, while a null password keeps the
            // current one.
            if (!updateUserIfExists)
                return AddAdministratorResult.AlreadyExists;

            if (mtUser.Password != null)
            {
                if (!ValidatePasswordAsync(mtUser, logger))
                    return AddAdministratorResult.InvalidPassword;

                await userService.ResetPasswordHardAsync(mtUser, cancellationToken).ConfigureAwait(false);
                logger.Log(ConsoleWriterEntryType.Information, "User password set.");
            }
        }

        // Both the create and update paths reach this point. The user is removed from
        // NoUiPermissions before being added to Administrator, and Created is returned even when
        // an existing user was only updated.
        await serverRoleDatabase.RemoveMembersAsync(
            new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId),
            cancellationToken, user.UserId).ConfigureAwait(false);
        await serverRoleDatabase.AddMembersAsync(
            new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId),
            cancellationToken, user.UserId).ConfigureAwait(false);

        logger.Log(ConsoleWriterEntryType.Success, $"User {user.Username} successfully set as server administrator.");
        return AddAdministratorResult.Created;
    }
}
