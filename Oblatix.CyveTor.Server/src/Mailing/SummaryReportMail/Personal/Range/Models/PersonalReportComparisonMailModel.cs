/*
 * Turns one period's personal report figures into display strings for a summary mail. Any report
 * section that is missing shows as "-" instead of a value, so the mail template never has to deal
 * with nulls.
 */
using System;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range.Models;

public record PersonalReportComparisonMailModel(
    string Overtime,
    string ProductivityPercentage,
    string MostProductive,
    string ActivePercentage,
    string RemotePercentage)
{
    /// <summary>
    /// Any of the three report ranges may be null. The translation is used only for the remote
    /// label.
    /// </summary>
    public static PersonalReportComparisonMailModel Create(
        PersonalDayWorkSummaryReportComparisonRange dayWorkSummary,
        PersonalWorkplaceReportComparisonRange workplace,
        PersonalProductivityAndCategoriesReportComparisonRange productivityAndCategories,
        ITranslation translation)
    {
        // Overtime is rounded to two decimal hours, so 1 h 20 min (1.333 h) becomes "1.33h".
        // MostProductive falls back to "-" both when the range is null and when the range has no
        // value.
        return new PersonalReportComparisonMailModel(
            Overtime: dayWorkSummary is null
                ? "-"
                : $"{Math.Round(dayWorkSummary.Overtime.TotalHours, 2)}h",
            ProductivityPercentage: productivityAndCategories is null
                ? "-"
                : $"{productivityAndCategories.ProductivityPct}%",
            MostProductive: productivityAndCategories?.MostProductive ?? "-",
            ActivePercentage: dayWorkSummary is null
                ? "-"
                : $"{dayWorkSummary.ActivePct}%",
            RemotePercentage: workplace?.Workplace is null
                ? "-"
                : $"{workplace.Workplace.RemotePct}% ({translation.Translate("summaryReportMail.remote")})");
    }
}
