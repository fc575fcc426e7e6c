/*
 * Builds the view model for the daily team summary email. GetAsync resolves the team name, reads
 * settings and productivity assignments, derives the daily mail period, and loads the team report
 * for that period's start. With no report it returns a model with only subject, title and
 * subtitle. Otherwise it turns each report section into a mail model, adds translated labels and
 * deep links made by GetUrl, and chooses arrow icon attachments from the comparison results.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily;

public class TeamDailyReportMailBuilder
{
    private readonly GlobalAppSettings _appSettings;
    /// <summary>
    /// Custom year-month-day pattern used for the from and to query values of every link built by
    /// GetUrl.
    /// </summary>
    private readonly string _dateFormat;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly TeamDailyMailReportReader _teamDailyMailReportReader;
    private readonly TeamDatabase _teamDatabase;


    public TeamDailyReportMailBuilder(GlobalAppSettings appSettings,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        TeamDailyMailReportReader teamDailyMailReportReader,
        TeamDatabase teamDatabase)
    {
        _appSettings = appSettings;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _teamDailyMailReportReader = teamDailyMailReportReader;
        _teamDatabase = teamDatabase;
        _dateFormat = "yyyy-MM-dd";
    }

    public async Task<TeamDailyReportMailModel> GetAsync(
        DateOnly currentDate,
        int? teamId,
        bool forceCurrentPeriod,
        Translation translation,
        CancellationToken cancellationToken
    )
    {
        // A null teamId and a team that GetAsync cannot find both get the translated "everyone"
        // label, so the mail always has a team name.
        var teamName = teamId is not null
            ? (await _teamDatabase.GetAsync(teamId.Value, cancellationToken)
                  .ConfigureAwait(false))?.Name ?? translation.Translate("everyone") // just in case if team was just removed
            : translation.Translate("everyone");

        // The later settings reads in GetAsync all use this one snapshot, while GetUrl takes a
        // fresh snapshot for each link.
        var appSettings = _appSettings.GetSnapshot();
        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken)
            .ConfigureAwait(false);

        // Only Current.Start and Current.End of this period are used below, for the report lookup,
        // the title range and the link range.
        var mailPeriod = new MailPeriod(MailReportPeriod.Daily, currentDate, appSettings.GetGeneralFirstDayOfWeek(),
            forceCurrentPeriod);

        // The report is looked up by the period start date alone; a null result selects the
        // reduced model below.
        var teamDailyReportForPeriod = await _teamDailyMailReportReader.GetAsync(
            mailPeriod.Current.Start,
            teamId,
            cancellationToken).ConfigureAwait(false);

        // This formatted range goes into the subject in both branches, so a mail without a report
        // has the same subject as one with a report.
        var userDateRangeTitle = DateRangeHelper.Format(mailPeriod.ReportPeriod.ToMailingDateRangeType(),
            new Interval<DateOnly>(mailPeriod.Current.Start, mailPeriod.Current.End), translation);

        if (teamDailyReportForPeriod is null)
        {
            // The reduced model has a null TeamReport and no extra attachments, but the model
            // still adds the template images. The subtitle uses the "D" long date format of the
            // current culture.
            var modelWithoutReport = new TeamDailyReportMailModel(translation.Translate("emailMessage.dailyReport") + " - " +
                                                                  userDateRangeTitle,
                translation.Translate("emailMessage.dailyReportFor"),
                mailPeriod.Current.Start.ToString("D"),
                MailReportPeriod.Daily,
                null,
                translation,
                []
            );

            return modelWithoutReport;
        }


        // The summary supplies leaves, violations and work status, while top users, comparison and
        // categories come straight from the report.
        var teamReportSummary = teamDailyReportForPeriod.GetTeamReportSummary();

        var userLeaves = teamReportSummary.UpcomingLeaves
            .Select(l => new TeamReportDailyMailUserLeaveModel(l.DisplayName, l.FromTo)).ToArray();

        var startEndViolations = teamReportSummary.StartEndViolations.Select(TeamReportDailyStartEndViolationModel.Create)
            .ToArray();

        // The configured decimal separator is passed in so that hour values in the violations
        // table use the display setting.
        var workTimeViolations = teamReportSummary.WorkTimeViolations.Select(v => TeamReportDailyUserWorkTimeViolationModel
                .Create(v, appSettings.GetDisplayDecimalSeparator()))
            .ToArray();

        var dailyUserStatus =
            TeamReportDailyUserWorkStatusModel.Create(teamReportSummary.WorkStatus, translation);

        var top3ProductiveUsers = teamDailyReportForPeriod.GetTop3ProductiveUsers()
            .Select(u => u.UserDisplayName).ToArray();

        // The workplace and productivity flags go into the comparison model, and that model also
        // decides which arrow icons are attached.
        var dailyComparison = TeamReportMailDailyComparisonModel.Create(
            teamDailyReportForPeriod.GetTeamComparisonDay(),
            appSettings,
            appSettings.GetWorkplaceEnabled(),
            productivityAssignments.IsProductivityDefined,
            translation
        );


        var categoriesComparison = teamDailyReportForPeriod.GetCategoriesComparison();
        // A missing categories comparison stays null here, and the translations below include a
        // "noCategories" label.
        var categories = categoriesComparison == null
            ? null
            : TeamReportDailyMailCategoriesModel.Create(categoriesComparison);

        // Every link covers the same Current interval and team filter as the report.
        var urls = GetUrls(mailPeriod.Current, teamId);

        // The labels are passed by position, so this order must match the parameter order of the
        // translations model.
        var translations = new TeamReportDailyMailTranslationsModel(
            translation.Translate("today"),
            translation.Translate("myDashboard.previousWorkDay"),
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
            translation.Translate("viewMore")
        );

        var teamReport = new TeamReportDailyMailModel(teamName, translations, urls, dailyComparison,
            startEndViolations, workTimeViolations, dailyUserStatus,
            top3ProductiveUsers,
            categories,
            userLeaves);

        // Spreading GetArrowIcons gives an array of zero, one or two attachments, depending on the
        // comparison results.
        var model = new TeamDailyReportMailModel(translation.Translate("emailMessage.dailyReport") + " - " + userDateRangeTitle,
            translation.Translate("emailMessage.dailyReportFor"),
            mailPeriod.Current.Start.ToString("D"),
            MailReportPeriod.Daily,
            teamReport,
            translation,
            [..GetArrowIcons(dailyComparison)]
        );


        return model;
    }


    /// <summary>
    /// Yields the right chevron once if any of the five comparisons is Bigger, then the left
    /// chevron once if any is Smaller. The icons are never repeated, so the result has at most two
    /// items. For example, overtime Bigger and total hours Smaller yields both icons, and all Equal
    /// yields none.
    /// </summary>
    private IEnumerable<Attachment> GetArrowIcons(TeamReportMailDailyComparisonModel dailyComparison)
    {
        if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentTotalHoursComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentActivePercentageComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentProductivePercentageComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentWorkPlaceComparison == ComparisonResult.Bigger)
        {
            yield return MailAttachmentHelper.ChevronRightMjml;
        }

        if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentTotalHoursComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentActivePercentageComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentProductivePercentageComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentWorkPlaceComparison == ComparisonResult.Smaller)
        {
            yield return MailAttachmentHelper.ChevronLeftMjml;
        }
    }

    /// <summary>
    /// Each argument is positional, so the order of these ten links must match the URL model's
    /// constructor.
    /// </summary>
    private TeamReportDailyMailUrlsModel GetUrls(Interval<DateOnly> interval,
        int? teamId)
    {
        return new TeamReportDailyMailUrlsModel(
            GetLeaveUrl(interval, teamId),
            GetStartEndUrl(interval, teamId),
            GetOvertimeUrl(interval, teamId),
            GetAttendanceUrl(interval, teamId),
            GetWorkplacesUrl(interval, teamId),
            GetProductivityUrl(interval, teamId),
            GetActiveTimeUrl(interval, teamId),
            GetCategoriesUrl(interval, teamId),
            GetTotalHoursUrl(interval, teamId),
            GetDailyStatusUrl(interval, teamId)
        );
    }

    /// <summary>
    /// Joins the server URL without its trailing slash, "/private", the page path, a fixed
    /// groupBy=2, and the range dates. For example, path "/teams/overtime" with team 5 gives prefix
    /// +
    /// "/private/teams/overtime?groupBy=2&amp;from=&lt;start&gt;&amp;to=&lt;end&gt;&amp;teamId=5".
    /// </summary>
    private string GetUrl(string url, Interval<DateOnly> range, int? teamId)
    {
        // The server URL is read from a new snapshot on each call, so one mail makes ten reads.
        var urlPrefix = _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');
        var originalUrl = url;
        var from = range.Start.ToString(_dateFormat);
        var to = range.End.ToString(_dateFormat);
        // A teamId of 0 is treated like no team, and the teamId parameter is left out entirely.
        var appendTeam = teamId is null or 0 ? "" : $"&teamId={teamId}";
        var finalUrl = urlPrefix + "/private" + originalUrl + "?groupBy=2" + "&from=" + from + "&to=" + to + appendTeam;

        return finalUrl;
    }

    /// <summary>
    /// Like the other link helpers, this one only supplies its page path, and GetUrl builds the
    /// rest.
    /// </summary>
    private string GetWorkplacesUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/teams/workplaces", range, teamId);
    }


    private string GetAttendanceUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/teams/attendance", range, teamId);
    }

    private string GetProductivityUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/teams/productivity", range, teamId);
    }

    private string GetCategoriesUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/teams/categories", range, teamId);
    }

    private string GetOvertimeUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/teams/overtime", range, teamId);
    }

    private string GetStartEndUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/teams/startEnd", range, teamId);
    }

    /// <summary>
    /// The leave link is the only one under "/leave" rather than "/teams".
    /// </summary>
    private string GetLeaveUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl("/leave/leave", range, teamId);
    }

    /// <summary>
    /// The interpolated strings here have no placeholders, so the path is passed unchanged.
    /// </summary>
    private string GetActiveTimeUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl($"/teams/active-time", range, teamId);
    }

    private string GetTotalHoursUrl(Interval<DateOnly> range, int? teamId = null)
    {
        return GetUrl($"/teams/totalHours", range, teamId);
    }

    private string GetDailyStatusUrl(Interval<DateOnly> range, int? teamId = null)
    {
        // The daily status link points to the teams overview page.
        return GetUrl($"/teams/overview", range, teamId);
    }
}
