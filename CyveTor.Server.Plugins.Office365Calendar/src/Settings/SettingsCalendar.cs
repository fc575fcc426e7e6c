/*
 * Turns fetched calendar data into a settings record, copying Name into Summary and starting every
 * entry with IsChecked false.
 */
using CyveTor.Office365Calendar.Models;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public record SettingsCalendar(string Id, string Summary, string Color, bool IsDefault, bool IsChecked)
{
    public static SettingsCalendar CreateFromCalendar(Office365CalendarData calendarData)
    {
        return new (calendarData.Id, calendarData.Name, calendarData.Color, calendarData.IsDefault, false);
    }
}
