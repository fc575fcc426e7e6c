/*
 * Name and username of the user whose password is being set.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class SetPasswordUser
{
    public string Name { get; set; }
    public string Username { get; set; }
}
