/*
 * Builds the mail view model that compares a team's current report range with the previous one.
 * Create is the only entry point. It translates the section titles, passes through the caller's
 * workplace and productivity flags, and builds one range mail model per period from the same
 * snapshot and translation. It then compares each metric, current against previous, through
 * MailValuesComparisonHelper. Workplace and productivity comparisons are optional: when they are
 * null, their period parts and compared values are passed on as null instead of failing.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

/// <summary>
/// Each ComparisonResult field holds the current period's value compared against the previous
/// period's value for one metric.
/// </summary>
public record TeamReportMailRangeComparisonModel(
    string OvertimeTitle,
    string TotalHoursTitle,
    string ActiveAwayTitle,
    string ProductivityTitle,
    string WorkplaceTitle,
    bool IsProductivityDefined,
    bool IsWorkplaceDefined,
    bool IsExpectedWorkTimeDefined,
    TeamReportRangeComparisonMailModel CurrentRange,
    TeamReportRangeComparisonMailModel PreviousRange,
    ComparisonResult CurrentNoOfWorkingDaysComparison,
    ComparisonResult CurrentOvertimeComparison,
    ComparisonResult CurrentTotalHoursComparison,
    ComparisonResult CurrentActivePercentageComparison,
    ComparisonResult CurrentProductivePercentageComparison,
    ComparisonResult CurrentWorkPlaceComparison)
{
    /// <summary>
    /// The isWorkplaceDefined and isProductivityDefined flags are taken as given and are not
    /// derived from whether the matching comparison argument is null.
    /// </summary>
    public static TeamReportMailRangeComparisonModel Create(
        TeamDashboardDayWorkSummaryReportPeriodicalComparison rangeComparison,
        TeamDashboardWorkplacePeriodicalComparison? workplaceComparison,
        TeamDashboardProductivityAndCategoriesPeriodicalComparison? productivityComparison,
        IGlobalAppSettingsSnapshot snapshot,
        bool isWorkplaceDefined,
        bool isProductivityDefined,
        ITranslation translation)
    {
        // Expected work time counts as defined only when both periods define it, so a range with
        // it against one without reports false. The null-conditional accesses let a missing
        // productivity comparison, or a missing Workplace on either period, reach CompareValues as
        // null.
        return new TeamReportMailRangeComparisonModel(
            translation.Translate("summaryReportMail.overtime"),
            translation.Translate("summaryReportMail.totalHours"),
            translation.Translate("summaryReportMail.activeAway"),
            translation.Translate("summaryReportMail.productivity"),
            translation.Translate("summaryReportMail.workplace"),
            isProductivityDefined,
            isWorkplaceDefined,
            rangeComparison.CurrentPeriod.IsExpectedWorkTimeDefined && rangeComparison.PreviousPeriod.IsExpectedWorkTimeDefined,
            TeamReportRangeComparisonMailModel.Create(
                rangeComparison.CurrentPeriod,
                workplaceComparison?.CurrentPeriod,
                productivityComparison?.CurrentPeriod,
                snapshot,
                translation),
            TeamReportRangeComparisonMailModel.Create(
                rangeComparison.PreviousPeriod,
                workplaceComparison?.PreviousPeriod,
                productivityComparison?.PreviousPeriod,
                snapshot,
                translation),
            MailValuesComparisonHelper.CompareValues(rangeComparison.CurrentPeriod.NoOfWorkingDays, rangeComparison.PreviousPeriod.NoOfWorkingDays),
            MailValuesComparisonHelper.CompareValues(rangeComparison.CurrentPeriod.Overtime, rangeComparison.PreviousPeriod.Overtime),
            MailValuesComparisonHelper.CompareValues(rangeComparison.CurrentPeriod.WorkTime, rangeComparison.PreviousPeriod.WorkTime),
            MailValuesComparisonHelper.CompareValues(rangeComparison.CurrentPeriod.ActivePct, rangeComparison.PreviousPeriod.ActivePct),
            MailValuesComparisonHelper.CompareValues(productivityComparison?.CurrentPeriod.ProductivityPct, productivityComparison?.PreviousPeriod.ProductivityPct),
            MailValuesComparisonHelper.CompareValues(workplaceComparison?.CurrentPeriod.Workplace?.RemotePct, workplaceComparison?.PreviousPeriod.Workplace?.RemotePct)
        );
    }
}
