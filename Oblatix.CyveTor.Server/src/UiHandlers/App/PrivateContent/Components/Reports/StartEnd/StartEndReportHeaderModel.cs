/*
 * Copies a start/end report header into a separate model that keeps the same figures and flags,
 * except ExpectedUserWorkHoursEnabled, which is dropped.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public record StartEndReportHeaderModel(
    int? AverageStartTime,
    int? AverageEndTime,
    int? AverageDuration,
    int? TotalLateForWork,
    int? TotalEarlyLeave,
    bool TotalLateForWorkOk,
    bool TotalEarlyLeaveOk,
    bool RequiredPresenceEnabled) {

    /// <summary>
    /// Copies field by field in constructor order, so a property added to the header reaches this
    /// model only if it is also added here; a null argument throws.
    /// </summary>
    public static StartEndReportHeaderModel CreateFromResult(StartEndReportHeader model) {
        return new StartEndReportHeaderModel(
            model.AverageStartTime,
            model.AverageEndTime,
            model.AverageDuration,
            model.TotalLateForWork,
            model.TotalEarlyLeave,
            model.TotalLateForWorkOk,
            model.TotalEarlyLeaveOk,
            model.RequiredPresenceEnabled
        );
    }
}
