/*
 * Reads meetings from the data provider and returns those that overlap the requested window as
 * activities under a single "Zoom" group. Each meeting's start time is treated as a UTC clock time
 * and shifted by its own time zone's offset. The end is derived from the duration in minutes.
 * Meetings with no start time or an unknown time zone are dropped.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

public class ActivityReader(DataProvider dataProvider) : IExternalSourceActivityReader
{
    public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken)
    {
        var meetings = await dataProvider.GetMeetings().ConfigureAwait(false);
        // A null meeting list yields an empty array rather than an error.
        if (meetings == null)
        {
            return Array.Empty<ExternalSourceActivity>();
        }

        // The group id is a new GUID on every call, so groups from separate calls never share an
        // id.
        var group = new ExternalSourceGroup(Guid.NewGuid().ToString(), "Zoom", ColorHelper.ToRgbString(ColorHelper.RgbValuesToColor(149, 186, 137)));

        // The local iterator captures meetings and group. It is run to the end by ToArray below,
        // before the method returns.
        IEnumerable<ExternalSourceActivity> GetActivities()
        {
            foreach (var meeting in meetings)
            {
                if (meeting.StartTime.HasValue)
                {
                    // A meeting whose meeting.Timezone ID cannot be resolved is skipped. The offset
                    // is taken for the start instant, so a meeting that crosses a DST change keeps
                    // the starting offset for its end.
                    if (TryGetUtcOffset(meeting.Timezone, meeting.StartTime.Value) is not TimeSpan localTimezoneOffset)
                    {
                        continue;
                    }
                    // Example: a start of 09:00 in a zone at +02:00 gives 11:00+02:00, the same
                    // instant as 09:00 UTC.
                    var meetingStart = new DateTimeOffset(meeting.StartTime.Value.Add(localTimezoneOffset).Ticks, localTimezoneOffset);
                    // With Duration 30, the end becomes 11:30+02:00.
                    var meetingEnd = new DateTimeOffset(meeting.StartTime.Value.AddMinutes(meeting.Duration).Add(localTimezoneOffset).Ticks, localTimezoneOffset);
                    // Both bounds are inclusive, so a meeting ending exactly at fromLocalTime is
                    // still returned.
                    if (meetingStart <= toLocalTime && meetingEnd >= fromLocalTime)
                    {
                        var activity = new ExternalSourceActivity(meeting.Uuid, group, meeting.Topic, meeting.Agenda, meetingStart, meetingEnd);
                        yield return activity;
                    }
                }
            }
        }

        var activities = GetActivities().ToArray();
        return activities;
    }

    /// <summary>
    /// Only these three exception types become null; any other exception propagates to the caller.
    /// </summary>
    private static TimeSpan? TryGetUtcOffset(string timezone, DateTime time)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timezone).GetUtcOffset(time);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            return null;
        }
    }
}
