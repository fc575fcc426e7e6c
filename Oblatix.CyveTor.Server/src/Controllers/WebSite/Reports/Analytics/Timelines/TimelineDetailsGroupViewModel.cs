/*
 * Plain data holder for one group in a timeline details view: its key, group id, display name,
 * billable flag, color, report group type and icon hash, with no behavior.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineDetailsGroupViewModel
{
    public string Key { get; set; }
    public string GroupId { get; set; }
    public string DisplayName { get; set; }
    public bool IsBillable { get; set; }
    public string Color { get; set; }
    public byte ReportGroupType { get; set; }
    public string IconHash { get; set; }
}
