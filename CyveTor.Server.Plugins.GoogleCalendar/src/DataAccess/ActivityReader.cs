using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace CyveTor.Server.Plugins.GoogleCalendar.DataAccess;

/// <summary>
/// The events of the calendars the user picked, as activities of the range, one group a calendar.
/// </summary>
public class ActivityReader(DataAccessApi dataAccessApi, GlobalAppSettings appSettings) : IExternalSourceActivityReader
{
    public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime,
        DateTime toLocalTime, CancellationToken cancellationToken)
    {
        var calendarIds = appSettings.GetSnapshot().GetGoogleCalendarSettings() ?? [];
        var calendars = (await dataAccessApi.GetCalendarList().ConfigureAwait(false)).Where(c => calendarIds.Contains(c.Id));

        var activities = new List<ExternalSourceActivity>();
        foreach (var calendar in calendars)
        {
            var group = new ExternalSourceGroup(calendar.Id, calendar.Summary, calendar.BackgroundColor.ToRgb().ToRgbString());
            // The range is local time of an unknown offset: a day more on each side is asked for, and
            // each event is cut to the range in its own offset.
            var events = await dataAccessApi.GetEvents(calendar.Id, new DateTimeOffset(fromLocalTime.AddDays(-1), TimeSpan.Zero),
                new DateTimeOffset(toLocalTime.AddDays(1), TimeSpan.Zero)).ConfigureAwait(false);
            foreach (var item in events)
            {
                var offset = item.Start.Value.Offset;
                var from = new DateTimeOffset(fromLocalTime, offset);
                var to = new DateTimeOffset(toLocalTime, offset);
                var start = item.Start.Value.ToOffset(offset);
                var end = item.End.Value.ToOffset(offset);
                if (start > to || end < from)
                    continue;
                activities.Add(new ExternalSourceActivity(item.Id, group, item.Summary ?? "", item.Description,
                    start < from ? from : start, end > to ? to : end));
            }
        }

        return activities.ToArray();
    }
}
