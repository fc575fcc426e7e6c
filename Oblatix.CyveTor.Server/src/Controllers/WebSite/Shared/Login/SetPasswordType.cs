namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;

/// <summary>
/// Whether a set-password mail lets a new user create a password or an existing user reset it.
/// </summary>
public enum SetPasswordType
{
    CreatePassword,
    ResetPassword,
}
