/*
 * Settings view of one calendar, adding an IsChecked flag to the fields it copies.
 */
namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public record SettingsCalendar(
	string Id,
	string Summary,
	string BackgroundColor,
	string Description,
	bool IsChecked
	)
{
	/// <summary>
	/// Copies the four fields across as they are; IsChecked always starts false.
	/// </summary>
	public static SettingsCalendar CreateFromCalendar(DataAccess.Calendar calendar)
	{
		return new SettingsCalendar(
			calendar.Id,
			calendar.Summary,
			calendar.BackgroundColor,
			calendar.Description,
			false
			);
	}
}
