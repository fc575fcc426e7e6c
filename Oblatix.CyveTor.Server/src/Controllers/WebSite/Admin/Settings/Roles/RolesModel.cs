/*
 * Wraps the role rows that the roles list endpoint returns.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RolesModel
{
    public RoleModel[] RoleWithUsers { get; set; }
}
