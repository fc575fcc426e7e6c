/*
 * Collects, for a date range, the settings a per-user work report needs and bundles them into one
 * parameters object. GetByUserAsync reads the app settings for work-free days, additional work
 * days, required presence windows and expected hours, each both global and per owner. It then
 * loads leave types and the leaves in the range, and passes everything with the query's user ids
 * to WorkSettingsByUserIdParameters.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public class WorkSettingsParametersReader
{
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly GlobalAppSettings _appSettings;

    public WorkSettingsParametersReader(LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase,
        GlobalAppSettings appSettings)
    {
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _appSettings = appSettings;
    }

    public async Task<WorkSettingsByUserIdParameters> GetByUserAsync(
        WorkSettingsParametersQuery query,
        CancellationToken cancellationToken = default)
    {
        // Both bounds are inclusive, so a day equal to From or To is kept.
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays = _appSettings.GetSnapshot().GetWorkFreeDays()
            .Where(d => d.Key >= query.From && d.Key <= query.To).ToDictionary();

        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays = _appSettings.GetSnapshot()
            .GetAdditionalWorkDays().Where(d => d.Key >= query.From && d.Key <= query.To).ToDictionary();

        var workTimeRequiredPresence = _appSettings.GetSnapshot().GetWorkTimeRequiredPresence();
        // When global required presence is disabled, null is passed on instead of an interval.
        var workDayRequiredPresence = workTimeRequiredPresence.Enabled
            ? new TimeOnlyInterval(workTimeRequiredPresence.StartTimeOfDay, workTimeRequiredPresence.EndTimeOfDay)
            : null;

        // Only entries with presence enabled and both times set are kept, so the null checks below
        // cannot fail; ToDictionary throws if two entries share an OwnerId.
        var customWorkDayRequiredPresenceByUserId = _appSettings.GetSnapshot().GetWorkTimeCustomWorkTime()
            .Where(c => c.RequiredPresence is { Enabled: true, StartTimeOfDay: not null, EndTimeOfDay: not null })
            .ToDictionary(
                c => c.OwnerId,
                c => new TimeOnlyInterval(
                    c.RequiredPresence.StartTimeOfDay.MustNotBeNull(),
                    c.RequiredPresence.EndTimeOfDay.MustNotBeNull()));

        LeaveType[] leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // A null first argument and OnlyApproved false mean leaves of every kind, approved or
        // pending, within the range.
        LeaveQuery queryLeave = new(
            null,
            query.From,
            query.To,
            OnlyApproved: false);

        Leave[] leaves = await _leaveService.GetAsync(queryLeave, cancellationToken).ConfigureAwait(false);

        var settings = _appSettings.GetSnapshot();

        var globalExpected = settings.GetWorkTimeExpectedWorkHours();
        // Disabled entries or entries without hours are dropped, leaving no key for that owner;
        // 7.5 hours becomes 7 h 30 min.
        var customExpected = settings.GetWorkTimeCustomWorkTime()
            .Where(c => c.ExpectedWorkHours is { Enabled: true, Hours: not null })
            .ToDictionary(
                c => c.OwnerId,
                c => (TimeSpanSeconds)TimeSpan.FromHours(c.ExpectedWorkHours!.Hours!.Value));

        // Disabled global expected hours become zero rather than null.
        return new WorkSettingsByUserIdParameters(
            query.UserIds,
            query.From,
            query.To,
            settings.GetDayStartShift(),
            globalExpected.Enabled
                ? (TimeSpanSeconds)TimeSpan.FromHours(globalExpected.Hours)
                : TimeSpanSeconds.Zero,
            customExpected,
            workDayRequiredPresence,
            customWorkDayRequiredPresenceByUserId,
            settings.GetWorkTimeActiveTime().Source,
            workFreeDays,
            additionalWorkDays,
            leaves,
            leaveTypes);
    }
}
