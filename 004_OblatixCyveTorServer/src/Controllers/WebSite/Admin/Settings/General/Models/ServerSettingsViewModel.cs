/*
 * Tells the view the server URL and whether it may be edited.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class ServerSettingsViewModel
{
    public bool IsServerUrlEditable { get; set; }

    public string? ServerUrl { get; set; }
}
