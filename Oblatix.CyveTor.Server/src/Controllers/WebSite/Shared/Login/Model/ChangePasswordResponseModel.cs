/*
 * Reports separately whether the old and the new password passed, with an optional validation
 * message.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class ChangePasswordResponseModel
{
    public bool OldPasswordSuccess { get; set; }
    
    public bool PasswordSuccess { get; set; }

    public string? PasswordValidationMessage { get; set; }
}
