/*
 * Copies a shared-layer start/end details header into a UI record, field for field with no
 * conversion, so the UI reads the averages, totals, their Ok flags and the feature switches
 * unchanged.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

/// <summary>
/// Fields are positional, so the factory must pass arguments in this exact order; note that each
/// total comes before its Ok flag, unlike the averages, and AverageDurationOk is nullable while the
/// other Ok flags are not.
/// </summary>
public record StartEndReportDetailsHeaderModel(
    int? AverageStartTime,
    bool AverageStartTimeOk,
    int? AverageEndTime,
    bool AverageEndTimeOk,
    int? AverageDuration,
    bool? AverageDurationOk,
    int? TotalLateForWork,
    int? TotalEarlyLeave,
    bool TotalLateForWorkOk,
    bool TotalEarlyLeaveOk,
    bool RequiredPresenceEnabled,
    bool ExpectedUserWorkHoursEnabled)
{
    public static StartEndReportDetailsHeaderModel? CreateFromResult(StartEndDetailsHeader? model)
    {
        // A null source gives a null header rather than an empty one, so callers must check for
        // null.
        return model != null
            ? new StartEndReportDetailsHeaderModel(
                model.AverageStartTime,
                model.AverageStartTimeOk,
                model.AverageEndTime,
                model.AverageEndTimeOk,
                model.AverageDuration,
                model.AverageDurationOk,
                model.TotalLateForWork,
                model.TotalEarlyLeave,
                model.TotalLateForWorkOk,
                model.TotalEarlyLeaveOk,
                model.RequiredPresenceEnabled,
                model.ExpectedUserWorkHoursEnabled)
            : null;
    }
}
