/*
 * Pairs a process whitelist and blacklist for screenshots; the Get model builds one from stored
 * settings, either array possibly null.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

public class ScreenshotTrackingLists
{
    public string[] ProcessWhitelist { get; set; }
    public string[] ProcessBlacklist { get; set; }

    public ScreenshotTrackingLists(string[] processWhitelist, string[] processBlacklist)
    {
        ProcessWhitelist = processWhitelist;
        ProcessBlacklist = processBlacklist;
    }
}
