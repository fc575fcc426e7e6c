/*
 * Email address submitted on the reset-password form.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class ResetPasswordModel
{
    public string? Email { get; set; }
}
