using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

public static class AssignmentGroupTypeExtensions
{
    /// <summary>
    /// The report group type whose hourly times count for an assignment group: applications from
    /// the applications timelines, web sites from the documents timelines, both kept without day
    /// start shift.
    /// </summary>
    public static ReportGroupType ToReportGroupType(this AssignmentGroupType groupType) => groupType switch
    {
        AssignmentGroupType.Application => ReportGroupType.Application0000Shift,
        AssignmentGroupType.WebSite => ReportGroupType.Document0000Shift,
        AssignmentGroupType.Users => ReportGroupType.User,
        AssignmentGroupType.Teams => ReportGroupType.Team,
        _ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null),
    };
}
