/*
 * Holds the server URL and a flag saying whether the view may edit it.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models
{
    public class ServerSettingsViewModel
    {
        public bool IsServerUrlEditable { get; set; }

        public string ServerUrl { get; set; }
    }
}
