/*
 * Login form fields: username, password and whether to remember the sign-in.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class LoginViewModel
{
    public string? Username { get; set; }
    
    public string? Password { get; set; }

    public bool RememberMe { get; set; }
}
