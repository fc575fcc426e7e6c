/*
 * Maps one day's work summary onto the dashboard's today work-time view. Missing day-interval or
 * required-presence data leaves the matching start and end fields null instead of failing.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardTodayWorkTimeModel(
    TimeOnlySeconds? StartTime,
    TimeOnlySeconds? RequiredPresenceStart,
    TimeOnlySeconds? EndTime,
    TimeOnlySeconds? RequiredPresenceEnd,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds? RequiredWorkTime)
{
    public static PersonalDashboardTodayWorkTimeModel Create(DayWorkSummary daySummary)
    {
        // A zero expected work time becomes null, so a day with no required time shows no target
        // rather than a zero target.
        return new PersonalDashboardTodayWorkTimeModel(
            daySummary.DayInterval?.Start,
            daySummary.RequiredPresence?.Start,
            daySummary.DayInterval?.End,
            daySummary.RequiredPresence?.End,
            daySummary.WorkTime,
            daySummary.ExpectedWorkTime == TimeSpanSeconds.Zero ? null : daySummary.ExpectedWorkTime);
    }
}
