/*
 * Immutable records hold a set of user ids with a From–To date span, and the same span bundled
 * with work settings, special days and leaves.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

/// <summary>
/// Record equality compares the UserIds arrays by reference, not by their contents.
/// </summary>
public record WorkSettingsParametersQuery(int[] UserIds, DateOnly From, DateOnly To);

/// <summary>
/// Default worktime and presence values sit beside int-keyed custom ones, and free and extra work
/// days are keyed by date.
/// </summary>
public record WorkSettingsByUserIdParameters(
    int[] UserIds,
    DateOnly From,
    DateOnly To,
    DayStartShift DayStartShift,
    TimeSpanSeconds ExpectedWorkDayWorktime,
    IReadOnlyDictionary<int, TimeSpanSeconds> CustomExpectedWorkDayWorktimes,
    TimeOnlyInterval WorkDayRequiredPresence,
    IReadOnlyDictionary<int, TimeOnlyInterval> CustomWorkDayRequiredPresence,
    ActiveTimeSource ActiveTimeSource,
    IReadOnlyDictionary<DateOnly, WorkDayWithName> WorkFreeDays,
    IReadOnlyDictionary<DateOnly, WorkDayWithName> AdditionalWorkDays,
    Leave[] Leaves,
    LeaveType[] LeaveTypes
);
