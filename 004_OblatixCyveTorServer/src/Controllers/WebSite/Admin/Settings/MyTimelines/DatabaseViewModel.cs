/*
 * Property bag describing one database for an admin settings page: its users and display names,
 * device, timeline count, last update time, versions, rename and delete flags, and nested timeline
 * and screenshot-diagnostics view models.
 */
using Oblatix.CyveTor.Server.Screenshots;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class DatabaseViewModel
{
  public string DatabaseId { get; set; }

  public string[] Usernames { get; set; }

  public string[] UserDisplayNames { get; set; }

  public string DeviceDisplayName { get; set; }

  public int NoOfTimelines { get; set; }

  public DateTime UpdatedUtcTime { get; set; }

  public string[] Versions { get; set; }

  public bool CanRename { get; set; }

  public bool CanDelete { get; set; }

  public bool IsServerDatabase { get; set; }

  public TimelineViewModel[] Timelines { get; set; }

  public ScreenshotsDiagnosticsViewModel[] ScreenshotsDiagnostics { get; set; }
}
