/*
 * Response shapes for the roles API. RolesModel wraps the role rows from the listing, and
 * SaveRoleGetModel carries one role's display name, every selectable username and its current
 * members for the edit form.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Teams;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RolesModel
{
  public RoleModel[] RoleWithUsers { get; set; }
}

public class SaveRoleGetModel
{
  public string Name { get; set; }

  public string[] AllUsers { get; set; }

  public string[] Users { get; set; }
}
