using Oblatix.CyveTor.Server.Security.SecurityTypes;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The sign-in kind's own handling of users (CyveTor or Windows), chosen by SecurityServiceFactory.
/// </summary>
public interface ISecurityService
{
    /// <summary>
    /// Creates the user when needed and makes it a server administrator. replaceExistingAdmin lets an
    /// existing user be updated (a new password); startup writes the progress to the console too.
    /// </summary>
    Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, bool replaceExistingAdmin, bool startup, CancellationToken cancellationToken);
}
