/*
 * Pairs a numeric role id with a display title.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users
{
	public class UsersHandler_RoleModel
	{
		public int RoleId { get; set; }

		public string Title { get; set; }
	}
}
