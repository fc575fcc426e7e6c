using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// One group-time table kind a query reads, and the sign its seconds are summed with ("" to add,
/// "-" to take away), so coarse and fine tables can be combined.
/// </summary>
public record TableHourQueryKey(ActivityReportTimeGrouping TimeGrouping, string HourSign = "");
