using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

/// <summary>
/// A null groupBy yields false, so ungrouped views never include leave.
/// </summary>
public static class IncludeLeaveHelper
{
    /// <summary>
    /// Determines whether leave types should be included
    /// </summary>
    public static bool ShouldIncludeLeaveType(GroupByUnit? groupBy)
    {
        // Only include leave in Day or Week views
        return groupBy is GroupByUnit.Day or GroupByUnit.Week;
    }
}
