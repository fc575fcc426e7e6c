/*
 * Posted old password plus the new password and its confirmation, all nullable.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class ChangePasswordModel
{
    public string? OldPassword { get; set; }
    
    public string? Password { get; set; }
    
    public string? ConfirmPassword { get; set; }
}
