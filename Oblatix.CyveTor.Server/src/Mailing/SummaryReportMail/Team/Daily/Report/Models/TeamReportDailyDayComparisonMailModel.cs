/*
 * Turns one day's team comparison figures into display strings for the daily team report mail,
 * using a dash in every field when there is no day data.
 */
using System;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyDayComparisonMailModel(
    string Overtime,
    string TotalHours,
    string ActiveTimePercentage,
    string ProductivePercentage,
    string RemotePercentage)
{
    public static TeamReportDailyDayComparisonMailModel Create(
        TeamReportTeamDailyComparisonDay day,
        IGlobalAppSettingsSnapshot snapshot,
        ITranslation translation)
    {
        // A null day gives a dash in all five fields instead of throwing.
        if (day == null) return new TeamReportDailyDayComparisonMailModel("-", "-", "-", "-", "-");
        // Hours are rounded to two decimals before "h" is appended, so 90 minutes of overtime
        // becomes 1.5h; the remote share is a dash without workplace data, otherwise followed by
        // the translated remote label.
        return new TeamReportDailyDayComparisonMailModel(
            Math.Round(day.Overtime.TotalHours, 2) + "h",
            Math.Round(day.WorkTime.TotalHours, 2) + "h",
            day.ActivePct + "%",
            day.ProductivityPct + "%",
            day.Workplace == null
                ? "-"
                : day.Workplace.RemotePct + "% (" + translation.Translate("summaryReportMail.remote") + ")");
    }
}
