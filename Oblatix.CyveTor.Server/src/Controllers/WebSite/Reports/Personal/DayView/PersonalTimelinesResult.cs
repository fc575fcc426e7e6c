/*
 * Result for personal timelines, carrying the day-start shift, the listed users' details and
 * whether a server timeline exists.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public class PersonalTimelinesResult
{
    public DayStartShift ShiftDayStart { get; set; }
    public UserDetailsViewModel[] Users { get; set; }
    public bool ServerTimelineExists { get; set; }
}
