/*
 * Builds the display strings for one period of a team range report mail out of three comparison
 * results that may each be null. Each field falls back to "-" when its source is missing.
 * Durations become hours rounded to two decimals with an "h" suffix, percentages get a "%" suffix,
 * and the remote share also gets a translated label.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeComparisonMailModel(string NoOfWorkingDays,
                                                                     string Overtime,
                                                                     string TotalHours,
                                                                     string ActiveTimePercentage,
                                                                     string ProductivePercentage,
                                                                     string RemotePercentage)
{
    /// <summary>
    /// The range argument feeds four fields, so one null range turns working days, overtime, total
    /// hours and active percentage into "-" together.
    /// </summary>
    public static TeamReportRangeComparisonMailModel Create(TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod range,
                                                                            TeamDashboardWorkplacePeriodicalComparisonPeriod workplaceRange,
                                                                            TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod productivityRange,
                                                                            IGlobalAppSettingsSnapshot snapshot,
                                                                            ITranslation translation)
    {
        // Math.Round defaults to banker's rounding, so 2.125 hours shows as "2.12h"; 1h 20m is
        // 1.3333 hours and shows as "1.33h". The string concatenation formats the decimals in the
        // current culture. Remote needs both workplaceRange and its Workplace, and a RemotePct of
        // 40 gives "40% (" plus the translated label plus ")".
        return new TeamReportRangeComparisonMailModel(NoOfWorkingDays: range == null ? "-" : range.NoOfWorkingDays.ToString(),
                                                      Overtime: range == null ? "-" : Math.Round(range.Overtime.TotalHours, 2) + "h",
                                                      TotalHours: range == null ? "-" : Math.Round(range.WorkTime.TotalHours, 2) + "h",
                                                      ActiveTimePercentage: range == null ? "-" : range.ActivePct + "%",
                                                      ProductivePercentage: productivityRange == null ? "-" : productivityRange.ProductivityPct + "%",
                                                      RemotePercentage: workplaceRange?.Workplace == null ? "-" : workplaceRange.Workplace.RemotePct + "% (" + translation.Translate("summaryReportMail.remote") + ")");
    }
}
