/*
 * Builds the data model for one user's weekly, monthly or annual summary report email. Get loads
 * the user, a settings snapshot and the productivity assignments, derives the current and previous
 * periods through MailPeriod, then fetches three personal reports. It turns those reports into
 * leave, comparison, violation, work status and category sub-models. It adds translated labels,
 * dashboard links for the current period and arrow icon attachments chosen from the comparison
 * results. It returns null when the user is not found or the day work summary report is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range.Models;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range;

/// <summary>
/// Dependencies come through the primary constructor; appSettings is read once in Get and again on
/// every GetUrl call, so each link takes a fresh snapshot of the server URL.
/// </summary>
public class PersonalSummaryReportMailBuilder(
    GlobalAppSettings appSettings,
    ProductivityAssignmentsReader productivityAssignmentsReader,
    IUserDatabase userDatabase,
    PersonalWorkplaceReportReader personalWorkplaceReportReader,
    PersonalDayWorkSummaryReportReader personalDayWorkSummaryReportReader,
    PersonalProductivityAndCategoriesReportReader personalProductivityAndCategoriesReportReader)
{
    /// <summary>
    /// Formats the from and to query values of every dashboard link as a four-digit year, two-digit
    /// month and two-digit day joined by hyphens.
    /// </summary>
    private readonly string _dateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Returns null rather than throwing when the user or the day work summary is missing;
    /// forceCurrentPeriod is only handed to MailPeriod, which decides the current and previous
    /// intervals.
    /// </summary>
    public async Task<PersonalSummaryReportMailModel?> Get(
        DateOnly currentDate, int userId, MailReportPeriod period, bool forceCurrentPeriod, Translation translation, CancellationToken cancellationToken)
    {
        // The user is looked up first, so nothing else is loaded for an unknown id.
        var user = await userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is null)
            return null;
        
        // One snapshot serves the whole build, so the first day of the week, the workplace flag
        // and the decimal separator all come from the same settings state.
        var snapshot = appSettings.GetSnapshot();        
        var productivityAssignments = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // MailPeriod supplies Current, Previous and ReportPeriod, which drive every query, link
        // and label below.
        var mailPeriod = new MailPeriod(period, currentDate, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);

        // The day summary range runs from the start of the previous period to eight days past the
        // end of the current one; for example, a current period ending on day D gives a range
        // ending on D plus 8. Only the day work and productivity readers receive it.
        var daySummaryRange = new Interval<DateOnly>(
            mailPeriod.Previous.Start,
            mailPeriod.Current.End.AddDays(8));
        
        var dayWorkSummaryReport = await personalDayWorkSummaryReportReader
            .GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, daySummaryRange, cancellationToken)
            .ConfigureAwait(false);

        var workplaceReport = await personalWorkplaceReportReader
            .GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, cancellationToken)
            .ConfigureAwait(false);

        var productivityAndCategoriesReport = await personalProductivityAndCategoriesReportReader
            .GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, daySummaryRange, cancellationToken)
            .ConfigureAwait(false);
        
        // This check comes after all three reports are fetched, so the other two readers still run
        // when this one yields null; the workplace and productivity reports may be null and are
        // handled with null-conditional calls below.
        if (dayWorkSummaryReport == null)
            return null;
        
        // The same comparison data feeds both the comparison model and the work status model.
        var comparisonData = dayWorkSummaryReport.GetComparisonData();


        // Leave is included only for report periods the helper accepts; otherwise the leave model
        // stays null.
        var leaveModel = ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod)
            ? PersonalReportMailLeaveModel.Create(dayWorkSummaryReport.GetUpcomingUserLeave())
            : null;
        
        // Besides the three comparison sets, the model gets whether workplaces are enabled and
        // whether productivity is defined; its comparison results later choose the arrow icons.
        var mailReportExtensionsComparisonModel = PersonalReportMailComparisonModel
            .Create(comparisonData, workplaceReport?.GetComparisonData(), productivityAndCategoriesReport?.GetComparisonData(),
                snapshot.GetWorkplaceEnabled(), productivityAssignments.IsProductivityDefined, translation);
        
        var violationsModel = PersonalReportStartEndViolationsModel
            .Create(dayWorkSummaryReport.GetStartEndViolations(), translation);

        // This is null when the productivity report is null, which in turn leaves the categories
        // model null.
        var categoriesComparison = productivityAndCategoriesReport
            ?.GetCategoriesComparison();
        
        var workStatusModel = PersonalReportWorkStatusModel
            .Create(
                comparisonData.CurrentComparisonRange.WorkStatus,
                comparisonData.PreviousComparisonRange.WorkStatus);
        
        // Work time values are formatted with the decimal separator from the settings snapshot.
        var workTimeViolationsModel = PersonalReportWorkTimeViolationsModel
            .Create(dayWorkSummaryReport.GetWorkTimeViolations(), snapshot.GetDisplayDecimalSeparator());

        var workDaySummaryCategoriesModel = categoriesComparison == null
            ? null
            : PersonalReportReportMailCategoriesModel.Create(categoriesComparison);
        
        // Computed once: its current and previous period texts go into the label model, and its
        // subject, title and subtitle go into the final model.
        var mailingPeriodTranslation = GetMailingPeriodTranslation(mailPeriod, currentDate, snapshot.GetGeneralFirstDayOfWeek(), translation);
        // The labels are positional, so their order must match the parameter order of
        // PersonalReportMailTranslationsModel.
        var mailDataModel = new PersonalReportMailDataModel(
            user.DisplayName,
            GetUrls(mailPeriod.Current, userId),
            new PersonalReportMailTranslationsModel(
                translation.Translate("myDashboard.overtimeBalance"),
                translation.Translate("weekly"),
                translation.Translate("monthly"),
                mailingPeriodTranslation.CurrentPeriodText,
                mailingPeriodTranslation.PreviousPeriodText,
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
            mailReportExtensionsComparisonModel,
            violationsModel,
            workTimeViolationsModel,
            workStatusModel,
            workDaySummaryCategoriesModel
        );

        // The icon sequence is materialized with ToArray, so the iterator runs exactly once here.
        return new PersonalSummaryReportMailModel(
            mailingPeriodTranslation.Subject,
            mailingPeriodTranslation.Title,
            mailingPeriodTranslation.Subtitle,
            period,
            mailDataModel,
            translation,
            GetArrowIcons(mailReportExtensionsComparisonModel)
                .ToArray());
    }

    
    /// <summary>
    /// Yields at most two attachments: the right chevron when any of overtime, productivity or
    /// active time compares Bigger, and the left chevron when any compares Smaller. For example,
    /// overtime Bigger with productivity Smaller yields both, and no Bigger or Smaller result
    /// yields none.
    /// </summary>
    private IEnumerable<Attachment> GetArrowIcons(PersonalReportMailComparisonModel dailyComparison)
    {
        if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Bigger
            || dailyComparison.CurrentProductivityComparison == ComparisonResult.Bigger
            || dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Bigger)
        {
            yield return MailAttachmentHelper.ChevronRightMjml;
        }

        if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Smaller
            || dailyComparison.CurrentProductivityComparison == ComparisonResult.Smaller
            || dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Smaller)
        {
            yield return MailAttachmentHelper.ChevronLeftMjml;
        }
    }

    
    /// <summary>
    /// Every link points at the same current period and user, so all dashboard pages open on the
    /// range the email reports.
    /// </summary>
    private PersonalReportMailUrlsModel GetUrls(Interval<DateOnly> currentPeriod, int userId)
    {
        return new PersonalReportMailUrlsModel(
            GetLeaveUrl(currentPeriod, userId),
            GetStartEndUrl(currentPeriod, userId),
            GetOvertimeUrl(currentPeriod, userId),
            GetAttendanceUrl(currentPeriod, userId),
            GetWorkplacesUrl(currentPeriod, userId),
            GetProductivityUrl(currentPeriod, userId),
            GetActiveTimeUrl(currentPeriod, userId),
            GetCategoriesUrl(currentPeriod, userId),
            GetTotalHoursUrl(currentPeriod, userId));
    }

    /// <summary>
    /// Trailing slashes are trimmed from the server URL because the segment starts with "/private"
    /// and would otherwise produce a double slash. groupBy is fixed at 2, and userIds carries the
    /// single user id.
    /// </summary>
    private string GetUrl(string segment, Interval<DateOnly> date, int userId)
    {
        return appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/') + $"/private{segment}?groupBy=2&from={date.Start.ToString(_dateFormat)}&to={date.End.ToString(_dateFormat)}&userIds={userId}";
    }

    

    /// <summary>
    /// Each helper below only fixes the page path passed to GetUrl; the period and user are passed
    /// through unchanged.
    /// </summary>
    private string GetWorkplacesUrl(Interval<DateOnly> currentPeriod, int userId)
    {
        return GetUrl("/teams/workplaces", currentPeriod, userId);
    }
    
    private string GetAttendanceUrl(Interval<DateOnly> currentPeriod, int userId)
    {
        return GetUrl("/teams/attendance", currentPeriod, userId);
    }

    private string GetProductivityUrl(Interval<DateOnly> currentPeriod, int userId)
    {
        return GetUrl("/teams/productivity", currentPeriod, userId);
    }
    
    private string GetCategoriesUrl(Interval<DateOnly> currentPeriod, int userId)
    {
        return GetUrl("/teams/categories", currentPeriod, userId);
    }
    
    private string GetOvertimeUrl(Interval<DateOnly> currentPeriod, int userId)
    {
        return GetUrl("/teams/overtime", currentPeriod, userId);
    }
    
    private string GetStartEndUrl(Interval<DateOnly> currentPeriod, int userId)
    {
        return GetUrl("/teams/startEnd", currentPeriod, userId);
    }
    
    /// <summary>
    /// Despite the parameter name, this receives the current period interval like the other link
    /// helpers.
    /// </summary>
    private string GetLeaveUrl(Interval<DateOnly> currentDate, int userId)
    {
        return GetUrl("/leave/leave", currentDate, userId);
    }
    
    private string GetActiveTimeUrl(Interval<DateOnly> currentDate, int userId)
    {
        return GetUrl("/teams/active-time", currentDate, userId);
    }
    
    private string GetTotalHoursUrl(Interval<DateOnly> currentDate, int userId)
    {
        return GetUrl("/teams/totalHours", currentDate, userId);
    }


    /// <summary>
    /// Picks subject, title, subtitle and period labels by report period, and throws
    /// ArgumentOutOfRangeException for any other value. The weekly subtitle spans the week
    /// containing Current.Start, using the configured first day of the week. It prints both ends in
    /// the "O" round-trip date form and keeps a trailing space. The monthly subtitle uses the
    /// culture's year-month pattern, and the annual subtitle shows only the four-digit year.
    /// </summary>
    private MailPeriodTranslations GetMailingPeriodTranslation(MailPeriod mailPeriod, DateOnly currentDate, DayOfWeek firstDayOfWeek, ITranslation translation)
    {
        var translationsModel = mailPeriod.ReportPeriod switch
        {
            MailReportPeriod.Weekly =>
                new MailPeriodTranslations(
                    Subject: translation.Translate("emailMessage.weeklyReport"),
                    Title: translation.Translate("emailMessage.weeklyReportFor"),
                    Subtitle: mailPeriod.Current.Start.WeekStart(firstDayOfWeek).ToString("O") + " - " + mailPeriod.Current.Start.WeekEnd(firstDayOfWeek).ToString("O") + " ",
                    CurrentPeriodText: translation.Translate("emailMessage.thisWeek"),
                    PreviousPeriodText: translation.Translate("emailMessage.previousWeek")),
            MailReportPeriod.Monthly =>
                new MailPeriodTranslations(
                    Subject: translation.Translate("emailMessage.monthlyReport"),
                    Title: translation.Translate("emailMessage.monthlyReportFor"),
                    Subtitle: mailPeriod.Current.Start.ToString("Y"),
                    CurrentPeriodText: translation.Translate("emailMessage.thisMonth"),
                    PreviousPeriodText: translation.Translate("emailMessage.previousMonth")),
            MailReportPeriod.Annual =>
                new MailPeriodTranslations(
                    Subject: translation.Translate("emailMessage.annualReport"),
                    Title: translation.Translate("emailMessage.annualReportFor"),
                    Subtitle: mailPeriod.Current.Start.ToString("yyyy"),
                    CurrentPeriodText: translation.Translate("emailMessage.thisYear"),
                    PreviousPeriodText: translation.Translate("emailMessage.previousYear")),
            _ => throw new ArgumentOutOfRangeException(nameof(mailPeriod))
        };
        
        return translationsModel;
    }

    /// <summary>
    /// Holds the five period-dependent texts that Get splits between the label model and the final
    /// mail model.
    /// </summary>
    private record MailPeriodTranslations(string Subject, string Title, string Subtitle, string CurrentPeriodText, string PreviousPeriodText);
}
