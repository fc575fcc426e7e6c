/*
 * Holds one database's summary for a timelines settings view: its users, device, timeline count,
 * last update time, versions, rename/delete/server flags, its timelines and screenshot
 * diagnostics, all as plain settable properties.
 */
using System;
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
