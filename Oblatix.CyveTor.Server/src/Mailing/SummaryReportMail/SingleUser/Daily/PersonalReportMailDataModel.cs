/*
 * Bundles everything a single user's daily personal report mail needs into one immutable record,
 * combining mail-specific models with report-query models for violations and work status, so the
 * mail can be built from one object.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range.Models;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

/// <summary>
/// As a positional record, its generated equality and ToString cover all nine properties.
/// </summary>
public record PersonalReportMailDataModel(
    string Username,
    PersonalReportMailUrlsModel Urls,
    PersonalReportMailTranslationsModel Translations,
    PersonalReportMailLeaveModel Leave,
    PersonalReportMailComparisonModel RangeComparison,
    PersonalReportStartEndViolationsModel StartEndViolations,
    PersonalReportWorkTimeViolationsModel WorkTimeViolations,
    PersonalReportWorkStatusModel WorkStatus,
    PersonalReportReportMailCategoriesModel TopCategories);
