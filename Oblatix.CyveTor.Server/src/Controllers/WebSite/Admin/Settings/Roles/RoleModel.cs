/*
 * Carries one role's data: its id, name, member users and an optional default flag.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RoleModel
{
    public string RoleId { get; set; }

    public string Name { get; set; }

    public string[] Users { get; set; }

    public bool? IsDefault { get; set; }
}
