/*
 * Builds the mail model for a team's weekly, monthly or annual summary report. GetAsync picks the
 * users (all users, or the members of the given team when that team exists) and derives current
 * and previous intervals through MailPeriod. It then reads work-summary, workplace and
 * productivity reports over both intervals and maps the work summary's comparison and lists into
 * mail view models. Private helpers build deep links into the web app for the current interval,
 * choose chevron icon attachments from the comparison results, and pick period-specific subject
 * and label texts.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range;

public class TeamRangeReportMailBuilder
{
    private readonly TeamDatabase _teamDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly TeamDayWorkSummaryReportReader _teamDayWorkSummaryReportReader;
    private readonly TeamWorkplaceReportReader _teamWorkplaceReportReader;
    private readonly TeamProductivityAndCategoriesReportReader _teamProductivityAndCategoriesReportReader;
    private readonly IUserDatabase _userDatabase;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly RangeServiceProvider _rangeServiceProvider;
    /// <summary>
    /// Fixed to "yyyy-MM-dd" in the constructor and used only by GetUrl for the from and to query
    /// values.
    /// </summary>
    private readonly string _dateFormat;

    public TeamRangeReportMailBuilder(TeamDatabase teamDatabase, GlobalAppSettings appSettings,
        TeamDayWorkSummaryReportReader teamDayWorkSummaryReportReader, IUserDatabase userDatabase, 
        ProductivityAssignmentsReader productivityAssignmentsReader, RangeServiceProvider rangeServiceProvider, 
        TeamWorkplaceReportReader teamWorkplaceReportReader, TeamProductivityAndCategoriesReportReader teamProductivityAndCategoriesReportReader)
    {
        _teamDatabase = teamDatabase;
        _appSettings = appSettings;
        _teamDayWorkSummaryReportReader = teamDayWorkSummaryReportReader;
        _userDatabase = userDatabase;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _rangeServiceProvider = rangeServiceProvider;
        _teamWorkplaceReportReader = teamWorkplaceReportReader;
        _teamProductivityAndCategoriesReportReader = teamProductivityAndCategoriesReportReader;
        _dateFormat = "yyyy-MM-dd";
    }

    /// <summary>
    /// forceCurrentPeriod is passed unchanged to MailPeriod, which decides which intervals count as
    /// current and previous. The returned model always carries the subject, title and subtitle, but
    /// its body is null when no work-summary report exists.
    /// </summary>
    public async Task<TeamReportMailModel> GetAsync(DateOnly currentDate, int? teamId, MailReportPeriod period, bool forceCurrentPeriod,
        Translation translation, CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // The translated "everyone" name stays when teamId is null or the team is not found. In
        // both cases the user list is not narrowed, but teamId is still handed to the three
        // readers below.
        var teamName = translation.Translate("everyone");
        if (teamId != null)
        {
            var team = await _teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false);
            if (team != null)
            {
                teamName = team.Name;
                // Keeps only users whose UserId appears among the team's Members, so a team with
                // no members leaves an empty array.
                users = users.Where(u => team.Members.Any(tm => tm.UserId == u.UserId)).ToArray();
            }
        }

        // This one snapshot supplies the first day of week, the comparison settings, the workplace
        // flag and the decimal separator. GetUrl reads its own snapshot separately.
        var settingsSnapshot = _appSettings.GetSnapshot();
        var mailPeriod = new MailPeriod(period, currentDate, settingsSnapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
        // All three readers get the same date, intervals, teamId and user ids. The id array is
        // rebuilt for each call.
        var teamDayWorkSummaryReport = await _teamDayWorkSummaryReportReader.GetTeamReport(currentDate, mailPeriod.Current, mailPeriod.Previous,
                teamId, users.Select(u => u.UserId).ToArray(), cancellationToken)
            .ConfigureAwait(false);
        var teamWorkplaceReport = await _teamWorkplaceReportReader.GetTeamReport(currentDate, mailPeriod.Current, mailPeriod.Previous,
                teamId, users.Select(u => u.UserId).ToArray(), cancellationToken)
            .ConfigureAwait(false);
        var teamProductivityAndCategoriesReport = await _teamProductivityAndCategoriesReportReader.GetTeamReport(currentDate, 
                mailPeriod.Current, mailPeriod.Previous,teamId, users.Select(u => u.UserId).ToArray(), cancellationToken)
            .ConfigureAwait(false);
        var mailTranslations = GetMailingPeriodTranslation(mailPeriod, translation);

        // With no work-summary report there is nothing to compare, so the mail gets a null body
        // and no icon attachments. The workplace and productivity reports may also be null; the
        // null-conditional calls below cover that.
        if (teamDayWorkSummaryReport == null)
            return new TeamReportMailModel(mailTranslations.Subject, mailTranslations.Title, mailTranslations.Subtitle, period, null, translation, []);
        var assignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        // Merges the three comparisons into one model. Whether productivity and workplace figures
        // apply is decided by the assignments flag and the workplace setting.
        var comparison = TeamReportMailRangeComparisonModel.Create(teamDayWorkSummaryReport.GetComparison(), teamWorkplaceReport?.GetComparison(), 
            teamProductivityAndCategoriesReport?.GetComparison(), settingsSnapshot, 
            assignments.IsProductivityDefined, settingsSnapshot.GetWorkplaceEnabled(), translation);
        var summary = teamDayWorkSummaryReport.GetTeamReportSummary();
        var violations = summary.StartEndViolations
            .Select(TeamReportRangeStartEndViolationModel.Create)
            .ToArray();
        // Both leave lists are built only when ReportMailLeaveHelper accepts the report period.
        // Otherwise they stay null rather than empty, which the mail model can tell apart.
        var usersOnLeave = ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod)
            ? summary.UsersOnLeave
                .Select(l => new TeamReportRangeMailUserOnLeaveModel(l.LeaveName, l.Description, l.LeaveTypeColor))
                .ToArray()
            : null;
        var timeViolations = summary.WorkTimeViolations
            .Select(v => TeamReportRangeUserWorkTimeViolationModel.Create(v, settingsSnapshot.GetDisplayDecimalSeparator()))
            .ToArray();
        var upcomingLeaves = ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod)
            ? summary.UpcomingLeaves
                .Select(l => new TeamReportRangeMailUpcomingLeaveModel(l.DisplayName, l.FromTo, l.LeaveTypeName, l.LeaveTypeColor))
                .ToArray()
            : null;
        // Only exactly one day uses the "day" key; any other count, including 0, uses "noOfDays".
        // For example, Days = 3 gives "3 " followed by the translation of "noOfDays".
        var missingData = summary.MissingData
            .Select(m => new TeamReportRangeMailMissingDataModel(m.DisplayName, m.Days == 1
                ? m.Days + " " + translation.Translate("day")
                : m.Days + " " + translation.Translate("noOfDays")))
            .ToArray();
        // With no productivity report the categories stay null. Each usage percentage is turned
        // into text with a "%" suffix appended.
        var top3Categories = teamProductivityAndCategoriesReport?.GetTop3Categories();
        var categories = top3Categories != null ? top3Categories
            .Select(c => new TeamReportRangeMailTopCategoryModel(c.Name, c.Color, c.UsagePct + "%", c.TotalTime))
            .ToArray() : null;
        // The arguments are positional string parameters, so their order must match the
        // constructor of TeamReportRangeMailTranslationsModel exactly. A swap would show the wrong
        // label without any error.
        var translations = new TeamReportRangeMailTranslationsModel(
            mailTranslations.CurrentPeriodText,
            mailTranslations.PreviousPeriodText,
            translation.Translate("summaryReportMail.upcomingLeave"),
            translation.Translate("summaryReportMail.noUpcomingLeave"),
            translation.Translate("summaryReportMail.noCategories"),
            translation.Translate("summaryReportMail.top3Categories"),
            translation.Translate("summaryReportMail.workTimeViolations"),
            translation.Translate("summaryReportMail.startEndViolations"),
            translation.Translate("summaryReportMail.lateArrivalTitle"),
            translation.Translate("summaryReportMail.earlyLeaveTitle"),
            translation.Translate("user"),
            translation.Translate("summaryReportMail.actualWorkTime"),
            translation.Translate("summaryReportMail.expectedWorkTime"),
            translation.Translate("summaryReportMail.difference"),
            translation.Translate("summaryReportMail.onLeave"),
            translation.Translate("summaryReportMail.missingData"),
            translation.Translate("summaryReportMail.workStatus"),
            translation.Translate("summaryReportMail.top3Productive"),
            translation.Translate("summaryReportMail.noWorkStatusText"),
            translation.Translate("summaryReportMail.noWorkTimeViolations"),
            translation.Translate("summaryReportMail.noStartEndTimeViolations"),
            translation.Translate("viewMore"),
            translation.Translate("summaryReportMail.overtime"),
            translation.Translate("summaryReportMail.workDays"),
            translation.Translate("summaryReportMail.workFreeDays"),
            translation.Translate("summaryReportMail.workingDays"),
            translation.Translate("summaryReportMail.noMissingData"),
            translation.Translate("summaryReportMail.noLeaves"));
        
        // Both day counts cover only the current interval, not the previous one, and come from a
        // range service created for this call.
        var rangeService = _rangeServiceProvider.Create();
        var noOfWorkingDays = rangeService.GetWorkDays(mailPeriod.Current.Start, mailPeriod.Current.End).Length;
        var noOfNotWorkingDays = rangeService.GetWorkFreeDays(mailPeriod.Current.Start, mailPeriod.Current.End, false).Length;

        var model = new TeamReportRangeMailModel(teamName, translations,
            GetUrls(mailPeriod.Current, teamId),
            noOfWorkingDays,
            noOfNotWorkingDays, comparison, violations, timeViolations, missingData, usersOnLeave, categories, upcomingLeaves);

        return new TeamReportMailModel(mailTranslations.Subject, mailTranslations.Title, mailTranslations.Subtitle, period, model, translation,
            GetArrowIcons(comparison).ToArray());
    }

    /// <summary>
    /// Yields at most two attachments. The right chevron appears if any of the six comparisons is
    /// Bigger and the left chevron if any is Smaller. So a mail can carry none, one or both icons,
    /// each attached once however many figures changed.
    /// </summary>
    private IEnumerable<Attachment> GetArrowIcons(TeamReportMailRangeComparisonModel comparison)
    {
        if (comparison.CurrentNoOfWorkingDaysComparison == ComparisonResult.Bigger ||
            comparison.CurrentOvertimeComparison == ComparisonResult.Bigger ||
            comparison.CurrentTotalHoursComparison == ComparisonResult.Bigger ||
            comparison.CurrentActivePercentageComparison == ComparisonResult.Bigger ||
            comparison.CurrentProductivePercentageComparison == ComparisonResult.Bigger ||
            comparison.CurrentWorkPlaceComparison == ComparisonResult.Bigger)
            yield return MailAttachmentHelper.ChevronRightMjml;

        if (comparison.CurrentNoOfWorkingDaysComparison == ComparisonResult.Smaller ||
            comparison.CurrentOvertimeComparison == ComparisonResult.Smaller ||
            comparison.CurrentTotalHoursComparison == ComparisonResult.Smaller ||
            comparison.CurrentActivePercentageComparison == ComparisonResult.Smaller ||
            comparison.CurrentProductivePercentageComparison == ComparisonResult.Smaller ||
            comparison.CurrentWorkPlaceComparison == ComparisonResult.Smaller)
            yield return MailAttachmentHelper.ChevronLeftMjml;
    }

    /// <summary>
    /// Every link uses the current interval and the same teamId. The ten URLs are passed
    /// positionally, so their order must match the constructor of TeamReportRangeMailUrlsModel.
    /// </summary>
    private TeamReportRangeMailUrlsModel GetUrls(Interval<DateOnly> interval, int? teamId)
    {
        return new TeamReportRangeMailUrlsModel(GetTeamLeaveUrl(interval, teamId), GetStartEndUrl(interval, teamId), 
            GetOvertimeUrl(interval, teamId),
            GetAttendanceUrl(interval, teamId), GetWorkplacesUrl(interval, teamId), GetProductivityUrl(interval, teamId),
            GetActiveTimeUrl(interval, teamId), GetCategoriesUrl(interval, teamId), GetTotalHoursUrl(interval, teamId),
            GetDailyStatusUrl(interval, teamId));
    }

    /// <summary>
    /// Trailing slashes are trimmed from the server URL so that joining it with "/private" does not
    /// produce a double slash. groupBy is always 2, and the teamId parameter is left out when
    /// teamId is null or 0. For example, team 5 and "/teams/overtime" give
    /// {base}/private/teams/overtime?groupBy=2&amp;from={start}&amp;to={end}&amp;teamId=5.
    /// </summary>
    private string GetUrl(string url, Interval<DateOnly> range, int? teamId)
    {
        var baseUrl = _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');
        var uri = url;
        var from = range.Start.ToString(_dateFormat);
        var to = range.End.ToString(_dateFormat);
        return
            $"{baseUrl}/private{uri}?groupBy=2&from={@from}&to={to}{(teamId == null || teamId == 0 ? "" : $"&teamId={teamId}")}";
    }

    private string GetWorkplacesUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/workplaces", range, teamId);
    }

    private string GetAttendanceUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/attendance", range, teamId);
    }

    private string GetProductivityUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/productivity", range, teamId);
    }

    private string GetCategoriesUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/categories", range, teamId);
    }

    private string GetOvertimeUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/overtime", range, teamId);
    }

    private string GetStartEndUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/startEnd", range, teamId);
    }

    /// <summary>
    /// The leave link goes to the personal calendar page but still carries the team query
    /// parameters.
    /// </summary>
    private string GetTeamLeaveUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/personal/calendar", range, teamId);
    }

    private string GetActiveTimeUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/active-time", range, teamId);
    }

    private string GetTotalHoursUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/totalHours", range, teamId);
    }

    private string GetDailyStatusUrl(Interval<DateOnly> range, int? teamId)
    {
        return GetUrl("/teams/overview", range, teamId);
    }

    /// <summary>
    /// Chooses texts from mailPeriod.ReportPeriod, not from the period argument of GetAsync. A
    /// weekly subtitle joins start and end in round-trip "O" form and ends with a trailing space. A
    /// monthly subtitle is the start date's "Y" year-month pattern, whose wording depends on the
    /// current culture. An annual subtitle is the four-digit year. Any other period throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private MailPeriodRangeTranslations GetMailingPeriodTranslation(MailPeriod mailPeriod, ITranslation translation) =>
        mailPeriod.ReportPeriod switch
        {
            MailReportPeriod.Weekly => new (translation.Translate("emailMessage.weeklyReport"),
                translation.Translate("emailMessage.weeklyReportFor"),
                $"{mailPeriod.Current.Start.ToString("O")} - {mailPeriod.Current.End.ToString("O")} ",
                translation.Translate("emailMessage.thisWeek"),
                translation.Translate("emailMessage.previousWeek")),
            MailReportPeriod.Monthly => new (translation.Translate("emailMessage.monthlyReport"),
                translation.Translate("emailMessage.monthlyReportFor"),
                $"{mailPeriod.Current.Start.ToString("Y")}" ,
                translation.Translate("emailMessage.thisMonth"),
                translation.Translate("emailMessage.previousMonth")),
            MailReportPeriod.Annual => new (translation.Translate("emailMessage.annualReport"),
                translation.Translate("emailMessage.annualReportFor"),
                $"{mailPeriod.Current.Start.ToString("yyyy")}",
                translation.Translate("emailMessage.thisYear"),
                translation.Translate("emailMessage.previousYear")),
            _ => throw new ArgumentOutOfRangeException(nameof(mailPeriod))
        };
    
    /// <summary>
    /// Subject, Title and Subtitle go into TeamReportMailModel on both return paths of GetAsync.
    /// The two period texts are used only in the range translations model.
    /// </summary>
    private record MailPeriodRangeTranslations(
        string Subject,
        string Title,
        string Subtitle,
        string CurrentPeriodText,
        string PreviousPeriodText
    );
}
