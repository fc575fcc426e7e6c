/*
 * Flattens one top group of an activity report into a record for the productivity administration
 * view. It joins the group's own fields with a productivity type, category id and custom
 * assignment count that the caller supplies.
 */
using ActivityReport = Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

using Shared = Oblatix.CyveTor.Shared;
public record GroupReportModel(int GroupType,
    string Key,
    string Name,
    string Color,
    bool HasIcon,
    ProductivityTypeModel? ProductivityType,
    int? CategoryId,
    int NoOfCustomAssignments,
    TimeSpanSeconds TotalSeconds)
{
    public static GroupReportModel Create(ActivityReport.TopGroup group,
        Shared.ProductivityAndCategories.ProductivityType? productivityType,
        int? categoryId,
        int noOfCustomAssignments)
    {
        // The group type is stored as its integer value, and the conversion extension is called on
        // the productivity type even when that type is null.
        return new GroupReportModel(
            group.ReportGroupType.ToIntValue(),
            group.Key,
            group.Name,
            group.Color,
            group.HasIcon,
            productivityType.ToProductivityTypeModel(),
            categoryId,
            noOfCustomAssignments,
            group.TotalTime);
    }
}
