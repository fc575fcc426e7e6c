/*
 * Copies one overtime row from the analytics service into the record sent to the UI, field by
 * field in constructor order.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

public record OvertimeRowModel(
    string GroupId,
    string GroupName,
    int? WorkDaysWorkTime,
    int? TotalWorkTime,
    int? TotalWorkDays,
    int? WorkDays,
    int? ExpectedWorkTime,
    int? WorkFreeDaysWorkTime,
    int? WorkFreeDays,
    int? Overtime,
    int? TotalDaysOver,
    int? TotalDaysUnder,
    int? GroupExpectedWorkTime)
{
    /// <summary>
    /// The mapping is positional. WorkDays takes the source's TotalExpectedWorkDays. Because most
    /// arguments are int?, swapping two of them would still compile.
    /// </summary>
    public static OvertimeRowModel CreateFromModel(OvertimeRowViewModel model) => new(
        model.GroupId,
        model.GroupName,
        model.WorkDaysWorkTime,
        model.TotalWorkTime,
        model.TotalWorkDays,
        model.TotalExpectedWorkDays,
        model.ExpectedWorkTime,
        model.WorkFreeDaysWorkTime,
        model.WorkFreeDays,
        model.Overtime,
        model.TotalDaysOver,
        model.TotalDaysUnder,
        model.GroupExpectedWorkTime);
}
