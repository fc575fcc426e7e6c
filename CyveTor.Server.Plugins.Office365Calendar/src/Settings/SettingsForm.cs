/*
 * Record carrying the settings form's calendar list as a string array.
 */
namespace CyveTor.Server.Plugins.Office365Calendar.Settings
{
    public record SettingsForm(string[] CalendarList) { }
}
