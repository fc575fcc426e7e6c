/*
 * Turns one row of the usage details result into the record the UI handlers return. Scalar fields
 * are copied as they are, while the day type and leave type are rebuilt into the UI-side types.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageHandlerDetailsGridDataItem(
    DateTime Date,
    int? Active,
    int? Away,
    double? PercentAway,
    DayWorkTypeInfoViewModel DayType,
    LeaveTypeWithTranslatedName LeaveType,
    int? Interruptions
) {

    /// <summary>
    /// Reads model.DayType without a null check, so model and its DayType must be set; nullable
    /// counts and the percentage pass through with null kept.
    /// </summary>
    public static UsageHandlerDetailsGridDataItem CreateFromResult(UsageDetailsGridDataItem model)
    {
        return new UsageHandlerDetailsGridDataItem(
            Date: model.Date,
            Active: model.Active,
            Away: model.Away,
            PercentAway: model.PercentAway,
            DayType: new DayWorkTypeInfoViewModel(model.DayType.Type.ToDayWorkTypeModel(), model.DayType.Name),
            LeaveType: LeaveTypeWithTranslatedName.Create(model.LeaveType),
            Interruptions: model.Interruptions
        );
    }
}
