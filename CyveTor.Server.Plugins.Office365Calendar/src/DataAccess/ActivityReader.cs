/*
 * Turns Office 365 calendar items into timeline activities for a local-time window. It reads the
 * selected calendar ids from settings, then fetches the calendar list and the calendar time-zone
 * setting through DataProvider. It picks the calendars to read, streams each one's items for the
 * window, and converts each item into an activity tagged with a group. Items for which
 * CalendarItemService.GetTimes returns null are dropped.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using CyveTor.Office365Calendar;
using CyveTor.Office365Calendar.Models;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Office365Calendar.DataAccess;

public class ActivityReader : IExternalSourceActivityReader
{
    private readonly DataProvider _dataProvider;
    private readonly GlobalAppSettings _appSettings;

    public ActivityReader(DataProvider dataProvider, GlobalAppSettings appSettings)
    {
        _dataProvider = dataProvider;
        _appSettings = appSettings;
    }

    public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime,
        DateTime toLocalTime, CancellationToken cancellationToken)
    {
        var calendarIds = _appSettings.GetSnapshot(null, false).GetOffice365CalendarSelectedCalendars();
 
        var calendars = await _dataProvider.GetCalendars().ConfigureAwait(false);
        var timeZoneData = await _dataProvider.GetCalendarTimeZoneSetting().ConfigureAwait(false);
        // FindSystemTimeZoneById throws TimeZoneNotFoundException when the host does not know the
        // returned id.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneData.TimeZone);

        var noCalendarsSelected = calendarIds.IsNullOrEmpty();
        // With no selection, only calendars flagged IsDefault are read. Otherwise calendars are
        // matched by id, and selected ids missing from the fetched list are ignored.
        var selectedCalendars = noCalendarsSelected
            ? calendars.Where(c => c.IsDefault).ToList()
            : calendars.Where(c => calendarIds.Contains(c.Id)).ToList();

        var activityList = new List<ExternalSourceActivity>();
        foreach (var calendar in selectedCalendars)
        {
            // Without a selection, every activity goes into the fixed "Office 365 Calendar" group.
            // With a selection, each calendar gets its own group named after it, coloured with the
            // calendar's colour or the default colour when it has none. Group ids are new Guids on
            // every call, so they differ between calls.
            var calendarGroup = noCalendarsSelected
                ? GetDefaultValuesGroup()
                : new ExternalSourceGroup(
                    Guid.NewGuid().ToString(),
                    calendar.Name,
                    calendar.Color.IsNullOrEmpty()
                        ? Office365DefaultCalendarColor.Get().ToRgbString()
                        : calendar.Color.ToRgb().ToRgbString());

            // Only this enumeration observes cancellationToken; the calendar and time-zone fetches
            // above do not take it.
            await foreach (var calendarItem in _dataProvider
                               .GetItemsForCalendar(calendar.Id, fromLocalTime, toLocalTime)
                               .WithCancellation(cancellationToken))
            {
                var activity = GetExternalSourceActivity(calendarItem, calendarGroup);
                if (activity != null)
                {
                    activityList.Add(activity);
                }
            }
        }

        return activityList.ToArray();

        ExternalSourceActivity GetExternalSourceActivity(CalendarItem calendarItem,
            ExternalSourceGroup calendarGroup)
        {
            // Times are computed in the calendar's time zone and limited to the requested window;
            // a null result means the item yields no activity.
            var activityTimes =
                CalendarItemService.GetTimes(calendarItem, timeZone, fromLocalTime, toLocalTime);

            if (activityTimes == null)
            {
                return null;
            }

            // The title is the subject, plus the location in parentheses when it has a display
            // name, plus the categories in brackets. For example, "Standup" at "Room 1" with
            // category "Team" gives "Standup (Room 1) [Team]".
            return new ExternalSourceActivity(
                calendarItem.Id,
                calendarGroup,
                calendarItem.Subject + (!string.IsNullOrEmpty(calendarItem.Location?.DisplayName)
                    ? $" ({calendarItem.Location.DisplayName})"
                    : "") + (calendarItem.Categories is { Count: > 0 }
                    ? $" [{string.Join(", ", calendarItem.Categories)}]"
                    : ""),
                null,
                activityTimes.StartTime,
                activityTimes.EndTime);
        }
    }

    private ExternalSourceGroup GetDefaultValuesGroup()
    {
        var defaultBrush = Office365DefaultCalendarColor.Get();
        return new ExternalSourceGroup(Guid.NewGuid().ToString(),
            "Office 365 Calendar", defaultBrush.ToRgbString());
    }
}
