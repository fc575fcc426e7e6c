/*
 * Carries the display settings for a shared report: date format, decimal separator, hour format,
 * language, first day of week, menu state and theme. CreateFromServerSettings fills them from a
 * global settings snapshot, turning the time span format and the theme into booleans. The first
 * three values cannot change after construction, while the rest have public setters.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Localization.HardCoded;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Headers;

public class SharedReportSettings
{
    /// <summary>
    /// DateFormat, DecimalSeparator and UseDecimalHourFormat are get-only, so only the constructor
    /// sets them.
    /// </summary>
    public string DateFormat { get; }
    public string DecimalSeparator { get; }
    public bool UseDecimalHourFormat { get; }
    public string Language { get; set; }
    public DayOfWeek FirstDayOfWeek { get; set; }
    public bool IsLeftMenuCollapsed { get; set; }
    public bool DarkTheme { get; set; }

    public SharedReportSettings(string dateFormat, string decimalSeparator, bool useDecimalHourFormat, string language, DayOfWeek firstDayOfWeek, bool isLeftMenuCollapsed, bool darkTheme)
    {
        DateFormat = dateFormat;
        DecimalSeparator = decimalSeparator;
        UseDecimalHourFormat = useDecimalHourFormat;
        Language = language;
        FirstDayOfWeek = firstDayOfWeek;
        IsLeftMenuCollapsed = isLeftMenuCollapsed;
        DarkTheme = darkTheme;
    }

    public static SharedReportSettings CreateFromServerSettings(IGlobalAppSettingsSnapshot snapshot)
    {
        return new SharedReportSettings(
            dateFormat: snapshot.GetDisplayDateFormat(),
            decimalSeparator: snapshot.GetDisplayDecimalSeparator(),
            useDecimalHourFormat: snapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.DecimalHourFormat,
            language: snapshot.GetDisplayLanguage(),
            firstDayOfWeek: snapshot.GetGeneralFirstDayOfWeek(),
            isLeftMenuCollapsed: snapshot.GetIsLeftMenuCollapsed(),
            darkTheme: snapshot.GetDisplayTheme() == Themes.Dark);
    }
}
