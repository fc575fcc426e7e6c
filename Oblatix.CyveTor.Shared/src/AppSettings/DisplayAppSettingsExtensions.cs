using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Typed reads and writes of the display, general and export settings. Each getter gives the
/// default named in its comment when nothing is stored.
/// </summary>
public static class DisplayAppSettingsExtensions
{
    public const string DefaultLanguage = "en";
    public const string DefaultCsvDelimiter = ",";

    /// <summary>"display.hourFormat"; 24 hours by default.</summary>
    public static DisplayHourFormat GetDisplayHourFormat(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DisplayHourFormat?>("display.hourFormat") is { } format and not DisplayHourFormat.NotSet ? format : DisplayHourFormat.Hours24;

    /// <summary>"display.statisticsTimeSpanFormat"; hours and minutes by default.</summary>
    public static TimeSpanFormat GetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<TimeSpanFormat?>("display.statisticsTimeSpanFormat") ?? TimeSpanFormat.HoursMinutes;

    /// <summary>"display.language" (a language code); English by default.</summary>
    public static string GetDisplayLanguage(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("display.language") is { Length: > 0 } language ? language : DefaultLanguage;

    public static void SetDisplayLanguage(this IGlobalAppSettingsUpdater updater, string? value) => updater.Update("display.language", value);

    /// <summary>"display.theme"; <see cref="Themes.NotSet"/> when never chosen.</summary>
    public static Themes GetDisplayTheme(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<Themes?>("display.theme") ?? Themes.NotSet;

    public static void SetDisplayTheme(this IGlobalAppSettingsUpdater updater, Themes value) => updater.Update("display.theme", value);

    /// <summary>"display.dayStartShift" (hours from midnight); midnight by default.</summary>
    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DayStartShift?>("display.dayStartShift") ?? DayStartShift.Zero;

    public static void SetDayStartShift(this IGlobalAppSettingsUpdater updater, DayStartShift value) => updater.Update("display.dayStartShift", value);

    /// <summary>"general.firstDayOfWeek"; Monday by default.</summary>
    public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DayOfWeek?>("general.firstDayOfWeek") ?? DayOfWeek.Monday;

    public static void SetGeneralFirstDayOfWeek(this IGlobalAppSettingsUpdater updater, DayOfWeek value) => updater.Update("general.firstDayOfWeek", value);

    /// <summary>"general.timeZone" (a system time zone id), or null for the server's own zone.</summary>
    public static string? GetGeneralTimeZoneId(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("general.timeZone") is { Length: > 0 } id ? id : null;

    public static void SetGeneralTimeZoneId(this IGlobalAppSettingsUpdater updater, string? value) => updater.Update("general.timeZone", value);

    /// <summary>
    /// The time zone of "general.timeZone", or the server's own zone when none is set or the id is
    /// unknown here.
    /// </summary>
    public static TimeZoneInfo GetTimeZoneInfoOrLocal(this IGlobalAppSettingsSnapshot snapshot)
    {
        var id = snapshot.GetGeneralTimeZoneId();
        if (id is not null && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone))
            return timeZone;
        return TimeZoneInfo.Local;
    }

    /// <summary>"export.csvDelimiter"; a comma by default.</summary>
    public static string GetExportCsvDelimiter(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("export.csvDelimiter") is { Length: > 0 } delimiter ? delimiter : DefaultCsvDelimiter;

    public static void SetExportCsvDelimiter(this IGlobalAppSettingsUpdater updater, string? value) => updater.Update("export.csvDelimiter", value);

    /// <summary>"export.dateTimeFormat"; ISO 8601 by default.</summary>
    public static ExportDateTimeFormat GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ExportDateTimeFormat?>("export.dateTimeFormat") ?? ExportDateTimeFormat.ISO8601;

    public static void SetExportDateTimeFormat(this IGlobalAppSettingsUpdater updater, ExportDateTimeFormat value) => updater.Update("export.dateTimeFormat", value);

    /// <summary>
    /// "web.authentication.type" as stored, or null.
    /// </summary>
    public static string? GetAuthenticationType(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("web.authentication.type") is { Length: > 0 } type ? type : null;

}
