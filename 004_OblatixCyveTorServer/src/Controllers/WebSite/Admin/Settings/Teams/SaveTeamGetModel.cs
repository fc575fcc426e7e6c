/*
 * Carries a team's name, every known username, and its formatted member entries.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams
{
	public class SaveTeamGetModel
	{
		public string Name { get; set; }

		public string[] AllUsers { get; set; }

		public string[] Users { get; set; }
	}
}
