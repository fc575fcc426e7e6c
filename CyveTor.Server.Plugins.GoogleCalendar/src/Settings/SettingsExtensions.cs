/*
 * Reads and writes the plugin's settings under keys starting with googleCalendar, using extension
 * methods on the settings snapshot for reads and on the updater for writes. The client secret and
 * refresh token pass through ie.E when written and through ie.DOrNull when read, so both sides
 * need the same ie. The three host getters at the end fall back to fixed Google hosts when their
 * setting is missing or an empty string.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public static class SettingsExtensions
{
	public static string[] GetGoogleCalendarSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		=> appSettingsSnapshot.Get<string[]>(@"googleCalendar.settings");

	public static void SetGoogleCalendarSettings(this IGlobalAppSettingsUpdater updater, string[] value)
		=> updater.Update(@"googleCalendar.settings", value);

	/// <summary>
	/// The timeline key and the settings array are stored as given, without going through ie.
	/// </summary>
	public static string GetGoogleCalendarTimelineKey(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		=> appSettingsSnapshot.Get<string>(@"googleCalendar.timelineKey");

	public static void SetGoogleCalendarTimelineKey(this IGlobalAppSettingsUpdater updater, string value)
		=> updater.Update(@"googleCalendar.timelineKey", value);

	/// <summary>
	/// Returns null when nothing is stored. Otherwise it returns a copy whose ClientSecret has gone
	/// through ie.DOrNull, and a null secret stays null.
	/// </summary>
	public static Configuration? GetGoogleCalendarConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot,
		Oblatix.CyveTor.Server.IE ie)
	{
		var value = appSettingsSnapshot.Get<Configuration?>(@"googleCalendar.configuration");

		return value == null ? null : value with
		{
			ClientSecret = value.ClientSecret == null ? null : ie.DOrNull(value.ClientSecret)
		};
	}
	/// <summary>
	/// The with expression makes a copy, so the caller's record keeps its own ClientSecret while
	/// the stored copy holds the result of ie.E.
	/// </summary>
	public static void SetGoogleCalendarConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value,
		Oblatix.CyveTor.Server.IE ie)
		=> updater.Update(@"googleCalendar.configuration", value with
		{
			ClientSecret = value.ClientSecret == null ? null : ie.E(value.ClientSecret)
		});

	/// <summary>
	/// A missing token returns null without calling ie.
	/// </summary>
	public static string? GetGoogleCalendarRefreshToken(this IGlobalAppSettingsSnapshot appSettingsSnapshot,
		Oblatix.CyveTor.Server.IE ie)
	{
		var value = appSettingsSnapshot.Get<string?>(@"googleCalendar.refreshToken");

		return value == null ? null : ie.DOrNull(value);
	}
	public static void SetGoogleCalendarRefreshToken(this IGlobalAppSettingsUpdater updater, string value,
		Oblatix.CyveTor.Server.IE ie)
		=> updater.Update(@"googleCalendar.refreshToken", ie.E(value));

	/// <summary>
	/// Deletes the googleCalendar entry, which is the shared prefix of every key used in this
	/// class.
	/// </summary>
	public static void DeleteGoogleCalendar(this IGlobalAppSettingsUpdater updater)
		=> updater.Delete(@"googleCalendar");

	/// <summary>Google's sign-in host (authorize).</summary>
	public static string GetGoogleCalendarAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
		appSettingsSnapshot.Get<string?>("googleCalendar.authUrl") is { Length: > 0 } url ? url : "https://accounts.google.com";

	/// <summary>Google's token host.</summary>
	public static string GetGoogleCalendarTokenUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
		appSettingsSnapshot.Get<string?>("googleCalendar.tokenUrl") is { Length: > 0 } url ? url : "https://oauth2.googleapis.com";

	/// <summary>Google's calendar API host.</summary>
	public static string GetGoogleCalendarApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
		appSettingsSnapshot.Get<string?>("googleCalendar.apiUrl") is { Length: > 0 } url ? url : "https://www.googleapis.com";
}
