/*
 * Builds the mail model for one user's weekly, monthly or annual summary report. It loads the
 * user, a settings snapshot and the productivity assignments, and derives the current and previous
 * periods. It then queries three personal report readers and turns their comparison data into
 * section models, translated labels, links and arrow-icon attachments. A missing user or a missing
 * day work summary report yields null. Missing workplace or productivity reports only leave their
 * own parts null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range.Models;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.TranslationServices;
using  Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range;

/// <summary>
/// Every field is readonly and assigned in the constructor, so one instance keeps no state between
/// Get calls.
/// </summary>
public class PersonalSummaryReportMailBuilder
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly IUserDatabase _userDatabase;
    /// <summary>
    /// Date pattern used for the from and to query parameters of every link: four-digit year, month
    /// and day, separated by hyphens.
    /// </summary>
    private readonly string _dateFormat;
    private readonly PersonalWorkplaceReportReader _personalWorkplaceReportReader;
    private readonly PersonalDayWorkSummaryReportReader _personalDayWorkSummaryReportReader;
    private readonly PersonalProductivityAndCategoriesReportReader _personalProductivityAndCategoriesReportReader;

    public PersonalSummaryReportMailBuilder(GlobalAppSettings appSettings,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        IUserDatabase userDatabase, PersonalWorkplaceReportReader personalWorkplaceReportReader,
        PersonalDayWorkSummaryReportReader personalDayWorkSummaryReportReader, PersonalProductivityAndCategoriesReportReader personalProductivityAndCategoriesReportReader)
    {
        _appSettings = appSettings;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _userDatabase = userDatabase;
        _personalWorkplaceReportReader = personalWorkplaceReportReader;
        _personalDayWorkSummaryReportReader = personalDayWorkSummaryReportReader;
        _personalProductivityAndCategoriesReportReader = personalProductivityAndCategoriesReportReader;
        _dateFormat = "yyyy-MM-dd";
    }
    /// <summary>
    /// Returns null when the user does not exist or the day work summary reader returns null. A
    /// ReportPeriod without a case in GetMailingPeriodTranslation throws
    /// ArgumentOutOfRangeException, but only after all report queries have run.
    /// </summary>
    public async Task<PersonalSummaryReportMailModel?> Get(DateOnly currentDate, int userId,
        MailReportPeriod period, bool forceCurrentPeriod, Translation translation, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);

        // Stops before any settings read or report query is made.
        if (user == null)
        {
            return null;
        }

        // One snapshot feeds the first day of week, the workplace flag and the decimal separator,
        // so all of them in this mail come from the same settings state.
        var appSettingsSnapshot = _appSettings.GetSnapshot();

        var productivityAssignments =
            await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // MailPeriod derives the Current and Previous intervals from the period kind, the date,
        // the configured first day of week and the force flag.
        var mailPeriod = new MailPeriod(period, currentDate, appSettingsSnapshot.GetGeneralFirstDayOfWeek(),
            forceCurrentPeriod);

        // The range runs from the start of the previous period to eight days past the end of the
        // current one. It goes to the day work summary and productivity readers, while the
        // workplace reader only receives the two periods.
        var daySummaryRange = new Interval<DateOnly>(mailPeriod.Previous.Start, mailPeriod.Current.End.AddDays(8));
        
        var dayWorkSummaryReport = await _personalDayWorkSummaryReportReader
            .GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, daySummaryRange, cancellationToken)
            .ConfigureAwait(false);

        var workplaceReport = await _personalWorkplaceReportReader
            .GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, cancellationToken)
            .ConfigureAwait(false);

        var productivityReport = await _personalProductivityAndCategoriesReportReader
            .GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, daySummaryRange, cancellationToken)
            .ConfigureAwait(false);

        // This check comes after all three queries, so the workplace and productivity queries
        // still run when this report is missing. Only this report is required, because leave,
        // violations and work status are all taken from it.
        if (dayWorkSummaryReport == null)
        {
            return null;
        }

        var workSummary = dayWorkSummaryReport.GetComparisonData();

        // The leave section is built only for the period kinds that ReportMailLeaveHelper accepts.
        // Otherwise it stays null.
        var leaveModel =  ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod)
            ? PersonalReportMailLeaveModel.Create(dayWorkSummaryReport.GetUpcomingUserLeave()) : null;

        // Workplace and productivity comparison data are passed as null when their reports are
        // missing. The two flags tell the model whether those sections apply at all.
        var comparisonModel = PersonalReportMailComparisonModel.Create(workSummary, workplaceReport?.GetComparisonData(),
            productivityReport?.GetComparisonData(), appSettingsSnapshot.GetWorkplaceEnabled(), productivityAssignments.IsProductivityDefined,translation);

        var startEndViolations =
            PersonalReportStartEndViolationsModel.Create(dayWorkSummaryReport.GetStartEndViolations(), translation);

        var categoriesComparisonData = productivityReport?.GetCategoriesComparison();

        // Work status compares the current range against the previous range of the same summary.
        var workStatusModel = PersonalReportWorkStatusModel.Create(workSummary.CurrentComparisonRange.WorkStatus,
            workSummary.PreviousComparisonRange.WorkStatus);

        var workTimeViolations = PersonalReportWorkTimeViolationsModel.Create(dayWorkSummaryReport.GetWorkTimeViolations(),
            appSettingsSnapshot.GetDisplayDecimalSeparator());

        // Null when the productivity report is missing or returns no categories comparison.
        var categoriesModel = categoriesComparisonData == null ?
            null :  PersonalReportReportMailCategoriesModel.Create(categoriesComparisonData);

        var mailPeriodTranslation = GetMailingPeriodTranslation(mailPeriod, currentDate,
            appSettingsSnapshot.GetGeneralFirstDayOfWeek(), translation);
         
         // Every link covers the current period only, never the previous one.
         var userRangeData = new PersonalReportMailDataModel(user.DisplayName,
             GetUrls(mailPeriod.Current, userId),
                new PersonalReportMailTranslationsModel(
                    translation.Translate("myDashboard.overtimeBalance"),
                    translation.Translate("weekly"),
                    translation.Translate("monthly"),
                    mailPeriodTranslation.CurrentPeriodText,
                    mailPeriodTranslation.PreviousPeriodText,
                    translation.Translate("summaryReportMail.leave"),
                    translation.Translate("summaryReportMail.noUpcomingLeave"),
                    translation.Translate("summaryReportMail.noCategories"),
                    translation.Translate("summaryReportMail.top3Categories"),
                    translation.Translate("summaryReportMail.startEndViolations"),
                    translation.Translate("summaryReportMail.workTimeViolations"),
                    translation.Translate("summaryReportMail.workStatus"),
                    translation.Translate("summaryReportMail.actualWorkTime"),
                    translation.Translate("summaryReportMail.expectedWorkTime"),
                    translation.Translate("summaryReportMail.difference"),
                    translation.Translate("summaryReportMail.lateArrivalTitle"),
                    translation.Translate("summaryReportMail.earlyLeaveTitle"),
                    translation.Translate("summaryReportMail.missingData"),
                    translation.Translate("summaryReportMail.atWork"),
                    translation.Translate("emailMessage.totalWorkHours")
                 ),
             leaveModel,
             comparisonModel, startEndViolations, workTimeViolations, workStatusModel, categoriesModel);

        // ToArray runs the lazy iterator once, so the mail gets a fixed list of zero, one or two
        // icons.
        var attachments = GetArrowIcons(comparisonModel).ToArray();

        return new(mailPeriodTranslation.Subject, mailPeriodTranslation.Title, mailPeriodTranslation.Subtitle, period, userRangeData, translation,
            attachments);
    }

    /// <summary>
    /// Adds the right chevron once if any of the three comparisons is Bigger, then the left chevron
    /// once if any is Smaller. For example, overtime Bigger and productivity Smaller gives both
    /// icons, right first. If no comparison is Bigger or Smaller, no icon is added.
    /// </summary>
    IEnumerable<Attachment> GetArrowIcons(PersonalReportMailComparisonModel dailyComparison)
    {
        
        if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Bigger
            || dailyComparison.CurrentProductivityComparison ==  ComparisonResult.Bigger
            || dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Bigger)
        {
            yield return MailAttachmentHelper.ChevronRightMjml;
        }
        
        if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Smaller
            || dailyComparison.CurrentProductivityComparison ==  ComparisonResult.Smaller
            || dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Smaller)
        {
            yield return MailAttachmentHelper.ChevronLeftMjml;
        }
    }
    
    /// <summary>
    /// Builds nine links, all with the same interval and user, in the order the urls model expects.
    /// </summary>
    private PersonalReportMailUrlsModel GetUrls(Interval<DateOnly> interval, int userId)
    {
        return new PersonalReportMailUrlsModel(GetLeaveUrl(interval, userId),
            GetStartEndUrl(interval, userId), GetOvertimeUrl(interval, userId),
            GetAttendanceUrl(interval, userId), GetWorkplacesUrl(interval, userId),
            GetProductivityUrl(interval, userId), GetActiveTimeUrl(interval, userId), GetCategoriesUrl(interval, userId), GetTotalHoursUrl(interval, userId));
    }
    
    /// <summary>
    /// Trims a trailing slash from the server URL so joining it with "/private" never doubles the
    /// slash. For example, path "/teams/overtime" and user 42 give
    /// "{server}/private/teams/overtime?groupBy=2&amp;from=…&amp;to=…&amp;userIds=42". Each call
    /// takes a new settings snapshot, so one mail takes nine.
    /// </summary>
    private string GetUrl(string url, Interval<DateOnly> range, int userId)
    {
        return $"{_appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/')}/private{url}?" + $"groupBy=2&" +
               $"from={range.Start.ToString(_dateFormat)}&to={range.End.ToString(_dateFormat)}" + $"&userIds={userId}";
    }

    private string GetWorkplacesUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/workplaces", range, userId);
    }
    
    private string GetAttendanceUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/attendance", range, userId);
    }
    
    private string GetProductivityUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/productivity", range, userId);
    }
    
    private string GetCategoriesUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/categories", range, userId);
    }

    private string GetOvertimeUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/overtime", range, userId);
    }
    
    private string GetStartEndUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/startEnd", range, userId);
    }
    
    private string GetLeaveUrl(Interval<DateOnly> range, int userId)
    {
        // Unlike the other links, this path lies under leave instead of teams.
        return GetUrl("/leave/leave", range, userId);
    }
    
    private string GetActiveTimeUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/active-time", range, userId);
    }
    
    private string GetTotalHoursUrl(Interval<DateOnly> range, int userId)
    {
        return GetUrl("/teams/totalHours", range, userId);
    }

    /// <summary>
    /// Picks the subject, title, subtitle and period labels by period kind. The weekly subtitle is
    /// the week around the current start, in round-trip "O" format, which for a date is
    /// year-month-day, and ends with a trailing space. The monthly subtitle uses the culture's
    /// year-month pattern, and the annual one only the year.
    /// </summary>
    private MailPeriodTranslations GetMailingPeriodTranslation(MailPeriod mailPeriod, DateOnly currentDate, DayOfWeek firstDayOfWeek, ITranslation translation)
    {
        return mailPeriod.ReportPeriod switch
        {
            MailReportPeriod.Weekly => new MailPeriodTranslations(
                    Subject: translation.Translate("emailMessage.weeklyReport"),
                    Title: translation.Translate("emailMessage.weeklyReportFor"),
                    Subtitle: mailPeriod.Current.Start.WeekStart(firstDayOfWeek).ToString("O") + " - " + mailPeriod.Current.Start.WeekEnd(firstDayOfWeek).ToString(
                        "O") + " ",
                    CurrentPeriodText: translation.Translate("emailMessage.thisWeek"),
                    PreviousPeriodText: translation.Translate("emailMessage.previousWeek")),
            MailReportPeriod.Monthly => new MailPeriodTranslations(
                    Subject: translation.Translate("emailMessage.monthlyReport"),
                    Title: translation.Translate("emailMessage.monthlyReportFor"),
                    Subtitle: mailPeriod.Current.Start.ToString("Y"),
                    CurrentPeriodText: translation.Translate("emailMessage.thisMonth"),
                    PreviousPeriodText: translation.Translate("emailMessage.previousMonth")),
            MailReportPeriod.Annual => new MailPeriodTranslations(
                    Subject: translation.Translate("emailMessage.annualReport"),
                    Title: translation.Translate("emailMessage.annualReportFor"),
                    Subtitle: mailPeriod.Current.Start.ToString("yyyy"),
                    CurrentPeriodText: translation.Translate("emailMessage.thisYear"),
                    PreviousPeriodText: translation.Translate("emailMessage.previousYear")),
            _ => throw new ArgumentOutOfRangeException(nameof(mailPeriod))
        };
    }

    /// <summary>
    /// Groups the texts that the builder spreads over the mail header and the translations model.
    /// </summary>
    record MailPeriodTranslations(string Subject, string Title, string Subtitle, string CurrentPeriodText,
        string PreviousPeriodText);
}
