/*
 * Holds a start/end report header's figures as nullable integers, plus flags for whether totals
 * are acceptable and which features are enabled.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public record StartEndReportHeader(int? AverageStartTime, int? AverageEndTime, int? AverageDuration, int? TotalLateForWork,
    int? TotalEarlyLeave, bool TotalLateForWorkOk, bool TotalEarlyLeaveOk, bool RequiredPresenceEnabled, bool ExpectedUserWorkHoursEnabled) {

    /// <summary>
    /// Shared instance with every figure null and every flag false.
    /// </summary>
    public static readonly StartEndReportHeader Empty = new(null, null, null, null, null, false, false, false, false);
}
