/*
 * Request body for deleting a day's data: time intervals, a date string, environment ids and an
 * optional user id.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public class DeleteDataByDayModel
{
    public TimeInterval[] TimeIntervals { get; set; }
    public string Date { get; set; }
    public string[] EnvironmentIds { get; set; }
    public int? UserId { get; set; }

    public ActivityTimeInterval[] ActivityTimeIntervals(TimeZoneInfo timeZone)
    {
        // Each interval is converted with the supplied time zone; TimeIntervals must be set, since
        // Select on a null array throws.
        return TimeIntervals.Select(x => x.Create(timeZone)).ToArray();
    }
}
