/*
 * Builds the comparison block of a personal summary mail by pairing the current range with the
 * previous one. Create first derives three comparison results from the raw current and previous
 * values. It then formats each range into a PersonalReportComparisonMailModel and adds translated
 * column titles. The two defined flags are passed through as given and are not derived from the
 * reports.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range.Models;

public record PersonalReportMailComparisonModel(
    string OvertimeTitle,
    string ProductivityTitle,
    string MostProductiveTitle,
    string ActiveTitle,
    string WorkplaceTitle,
    PersonalReportComparisonMailModel Today,
    PersonalReportComparisonMailModel PreviousWorkDay,
    bool IsProductivityDefined,
    bool IsWorkplaceDefined,
    ComparisonResult CurrentOvertimeComparison,
    ComparisonResult CurrentProductivityComparison,
    ComparisonResult CurrentActiveTimeComparison)
{
    /// <summary>
    /// dayWorkSummaryComparison is read directly, so it must not be null. The workplace and
    /// productivity comparisons may be null, and their values then reach the helper and the row
    /// models as null.
    /// </summary>
    public static PersonalReportMailComparisonModel Create(
        PersonalDayWorkSummaryReportComparison dayWorkSummaryComparison,
        PersonalWorkplaceReportComparison workplaceComparison,
        PersonalProductivityAndCategoriesReportComparison productivityAndCategoriesComparison,
        bool isWorkplaceDefined,
        bool isProductivityDefined,
        ITranslation translation)
    {
        var currentOvertimeComparison = MailValuesComparisonHelper.CompareValues<TimeSpanSeconds>(
            dayWorkSummaryComparison.CurrentComparisonRange.Overtime,
            dayWorkSummaryComparison.PreviousComparisonRange.Overtime);

        // The null-conditional reads make both arguments null when no productivity comparison was
        // supplied.
        var currentProductivityComparison = MailValuesComparisonHelper.CompareValues(
            productivityAndCategoriesComparison?.CurrentComparisonRange.ProductivityPct,
            productivityAndCategoriesComparison?.PreviousComparisonRange.ProductivityPct);

        var currentActivePctComparison = MailValuesComparisonHelper.CompareValues<int>(
            dayWorkSummaryComparison.CurrentComparisonRange.ActivePct,
            dayWorkSummaryComparison.PreviousComparisonRange.ActivePct);

        // Today takes the current range and PreviousWorkDay takes the previous one. The
        // comparisons above are computed from the unformatted values because the row models hold
        // only strings.
        return new PersonalReportMailComparisonModel(
            OvertimeTitle: translation.Translate("summaryReportMail.overtime"),
            ProductivityTitle: translation.Translate("summaryReportMail.productive"),
            MostProductiveTitle: translation.Translate("summaryReportMail.mostProductive"),
            ActiveTitle: translation.Translate("summaryReportMail.active"),
            WorkplaceTitle: translation.Translate("summaryReportMail.workplace"),
            Today: PersonalReportComparisonMailModel.Create(
                dayWorkSummaryComparison.CurrentComparisonRange,
                workplaceComparison?.CurrentComparisonRange,
                productivityAndCategoriesComparison?.CurrentComparisonRange,
                translation),
            PreviousWorkDay: PersonalReportComparisonMailModel.Create(
                dayWorkSummaryComparison.PreviousComparisonRange,
                workplaceComparison?.PreviousComparisonRange,
                productivityAndCategoriesComparison?.PreviousComparisonRange,
                translation),
            IsProductivityDefined: isProductivityDefined,
            IsWorkplaceDefined: isWorkplaceDefined,
            CurrentOvertimeComparison: currentOvertimeComparison,
            CurrentProductivityComparison: currentProductivityComparison,
            CurrentActiveTimeComparison: currentActivePctComparison);
    }
}
