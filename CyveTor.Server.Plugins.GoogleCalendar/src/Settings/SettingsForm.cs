/*
 * Form data holding an optional, nullable array of calendar list strings.
 */
namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public record SettingsForm(
	string[]? CalendarList
	);
