/*
 * Carries a mailing-enabled flag as an integer for the reset-password page.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class ResetPasswordHomeModel
{
    public int MailingEnabled { get; set; }
}
