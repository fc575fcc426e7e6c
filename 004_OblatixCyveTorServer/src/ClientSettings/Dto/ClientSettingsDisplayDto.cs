using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// Display preferences: time span formats for statistics and day summaries, a day start shift, a
/// snap period, and a theme held as both a legacy enum and a name. Every field is nullable.
/// </summary>
public class ClientSettingsDisplayDto
{
    public TimeSpanFormat? StatisticsTimeSpanFormat { get; set; }

    public TimeSpanFormat? DaySummaryTimeSpanFormat { get; set; }

    public int? DayStartShift { get; set; }

    public int? SnapPeriod { get; set; }

    public LegacyTheme? Theme { get; set; }

    public string ThemeName { get; set; }
}
