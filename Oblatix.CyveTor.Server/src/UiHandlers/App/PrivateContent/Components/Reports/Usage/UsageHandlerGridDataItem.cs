/*
 * Copies one grouped usage row from the report result into the UI record, field for field under
 * the same names, so each grid row keeps the group's id, name, time totals and averages,
 * interruption figures and away percentage.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageHandlerGridDataItem(
    string GroupId,
    string GroupName,
    int? TotalActiveTime,
    int? TotalAwayTime,
    double? AvgInterruptions,
    double? PercentAway,
    int? AverageActiveTime,
    int? TotalInterruptions,
    int? AverageAwayTime
) {

    /// <summary>
    /// No field is converted or checked, so nulls pass through unchanged; model itself must not be
    /// null.
    /// </summary>
    public static UsageHandlerGridDataItem CreateFromResult(UsageGridDataItem model)
    {
        return new UsageHandlerGridDataItem(
            GroupId: model.GroupId,
            GroupName: model.GroupName,
            TotalActiveTime: model.TotalActiveTime,
            TotalAwayTime: model.TotalAwayTime,
            AvgInterruptions: model.AvgInterruptions,
            PercentAway: model.PercentAway,
            AverageActiveTime: model.AverageActiveTime,
            TotalInterruptions: model.TotalInterruptions,
            AverageAwayTime: model.AverageAwayTime
        );
    }
}
