/*
 * Builds the model for a team summary report email covering a week, month or year. GetAsync loads
 * every user, narrows the list to the requested team's members when that team exists, and asks
 * three report readers for the current and previous intervals of a MailPeriod built from the date,
 * the requested period and the configured first day of the week. The day-work summary report is
 * required: without it only the subject, title and subtitle are filled in. Otherwise comparisons,
 * violations, leave, missing data, top categories, translated labels, day counts, site links and
 * arrow icon attachments are assembled into the result.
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
using Oblatix.CyveTor.Shared.Workplaces;
using Oblatix.CyveTor.Shared.Workplaces.Settings;
using Mjml.Net;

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
    /// Set once in the constructor to a four-digit-year, month, day pattern; GetUrl uses it for the
    /// from and to query values, so the site must accept dates in that shape.
    /// </summary>
    private readonly string _dateFormat;

    public TeamRangeReportMailBuilder(TeamDatabase teamDatabase, GlobalAppSettings appSettings,
        TeamDayWorkSummaryReportReader teamDayWorkSummaryReportReader, IUserDatabase userDatabase,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        RangeServiceProvider rangeServiceProvider, TeamWorkplaceReportReader teamWorkplaceReportReader, TeamProductivityAndCategoriesReportReader teamProductivityAndCategoriesReportReader)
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
    /// A null teamId, or an id with no matching team, produces the "everyone" label.
    /// forceCurrentPeriod is only passed on to MailPeriod, which decides the current and previous
    /// intervals. Cancellation reaches every database and reader call.
    /// </summary>
    public async Task<TeamReportMailModel> GetAsync(DateOnly currentDate, int? teamId, MailReportPeriod period, bool forceCurrentPeriod, Translation translation,
        CancellationToken cancellationToken)
    {
        ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        string teamName;
        if (teamId != null)
        {
            global::Oblatix.CyveTor.Shared.Teams.Team? team = await _teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false);
            
            if (team != null)
            {
                teamName = team.Name;
                // Keeps a user only if some team member has the same UserId, so the work grows
                // with users times members; users absent from the user database are never
                // included.
                users = users.Where(a => team.Members.Any(c => c.UserId == a.UserId)).ToArray();
            }
            else
            {
                // When the id is not found the user list stays unfiltered, yet the same teamId is
                // still passed to the readers and into the generated links.
                teamName = translation.Translate("everyone");
            }
        }
        else
        {
            teamName = translation.Translate("everyone");
        }

            // One snapshot supplies the first day of the week, the comparison settings, the
            // workplace flag and the decimal separator, so these agree within a single mail;
            // GetUrl takes its own snapshot on each call.
            IGlobalAppSettingsSnapshot snapshot = _appSettings.GetSnapshot();
        
        MailPeriod mailPeriod = new MailPeriod(period, currentDate, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
        // All three readers get the same date, intervals, teamId and user ids; the id array is
        // rebuilt for each call from the same filtered user list.
        TeamDayWorkSummaryReport? teamDayWorkSummaryReport = await _teamDayWorkSummaryReportReader.GetTeamReport(currentDate, mailPeriod.Current, mailPeriod.Previous, teamId,
            users.Select(a => a.UserId).ToArray(), cancellationToken).ConfigureAwait(false);
        TeamWorkplaceReport? teamWorkplaceReport = await _teamWorkplaceReportReader.GetTeamReport(currentDate, mailPeriod.Current, mailPeriod.Previous, teamId,
            users.Select(a => a.UserId).ToArray(), cancellationToken).ConfigureAwait(false);
        TeamProductivityAndCategoriesReport? teamProductivityAndCategoriesReport = await _teamProductivityAndCategoriesReportReader.GetTeamReport(currentDate, mailPeriod.Current, mailPeriod.Previous, teamId,
            users.Select(a => a.UserId).ToArray(), cancellationToken).ConfigureAwait(false);

        MailPeriodRangeTranslations mailTranslations = GetMailingPeriodTranslation(mailPeriod, translation);

        // Only this report decides the early return; the workplace and productivity reports may be
        // null and are passed on through null-conditional calls below.
        if (teamDayWorkSummaryReport == null )
        {
            return new TeamReportMailModel(mailTranslations.Subject, mailTranslations.Title, mailTranslations.Subtitle,
                period, null, translation, Array.Empty<Attachment>());
        }
        
        // Assignments are read only once a report exists; their IsProductivityDefined flag,
        // together with the snapshot's workplace flag, goes into the comparison model.
        ProductivityAssignments productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        var comparison = TeamReportMailRangeComparisonModel.Create(teamDayWorkSummaryReport.GetComparison(), teamWorkplaceReport?.GetComparison(), teamProductivityAndCategoriesReport?.GetComparison(),
            snapshot, productivityAssignments.IsProductivityDefined, snapshot.GetWorkplaceEnabled(), translation
        );
        
        TeamRangeReportSummary summary = teamDayWorkSummaryReport.GetTeamReportSummary();
        TeamReportRangeStartEndViolationModel[] startEndViolations = summary
            .StartEndViolations.Select(TeamReportRangeStartEndViolationModel.Create).ToArray();
        // When the helper excludes leave for this period the array is null rather than empty, and
        // that null is stored in the range model as is.
        TeamReportRangeMailUserOnLeaveModel[]? usersOnLeave = ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod)
            ? summary.UsersOnLeave
                .Select(a => new TeamReportRangeMailUserOnLeaveModel(a.LeaveName, a.Description, a.LeaveTypeColor)).ToArray()
            : null;

        // Each violation is formatted with the snapshot's decimal separator, so numeric text
        // follows the configured display setting.
        TeamReportDailyUserWorkTimeViolationModel[] workTimeViolations = summary
            .WorkTimeViolations.Select(a => TeamReportRangeUserWorkTimeViolationModel.Create(a, snapshot.GetDisplayDecimalSeparator())).ToArray();
        
        // Same leave rule as usersOnLeave: null when leave is excluded for the report period,
        // otherwise one entry per upcoming leave.
        TeamReportRangeMailUpcomingLeaveModel[]? upcomingLeaveModel = ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod)
            ? summary
                .UpcomingLeaves.Select(a =>
                    new TeamReportRangeMailUpcomingLeaveModel(a.DisplayName, a.FromTo, a.LeaveTypeName, a.LeaveTypeColor))
                .ToArray() : null;

        // A count of exactly 1 is followed by the "day" text; any other count, zero included, uses
        // the "noOfDays" text, so 3 becomes "3 " plus that translation.
        TeamReportRangeMailMissingDataModel[] missingData = summary
            .MissingData.Select(a =>
                new TeamReportRangeMailMissingDataModel(a.DisplayName,a.Days == 1? a.Days + " "  + translation.Translate("day") : a.Days + " " + translation.Translate("noOfDays") )).ToArray();

        // Null when the productivity report is missing, which leaves teamTopCategory null as well.
        var topCategories = teamProductivityAndCategoriesReport?.GetTop3Categories();

        // The usage percentage is turned into text by appending a percent sign, so 42 becomes
        // "42%"; the name, color and total time are copied unchanged.
        var teamTopCategory = topCategories != null ? topCategories.Select(a =>
            new TeamReportRangeMailTopCategoryModel(a.Name, a.Color, a.UsagePct + "%", a.TotalTime)).ToArray() : null;  
        
        // The label record is positional, so each argument must line up with the constructor
        // parameter of the same meaning; swapping two keys would silently swap the labels in the
        // mail.
        var translations = new TeamReportRangeMailTranslationsModel(mailTranslations.CurrentPeriodText, mailTranslations.PreviousPeriodText, 
            translation.Translate("summaryReportMail.upcomingLeave"), translation.Translate("summaryReportMail.noUpcomingLeave"), 
            translation.Translate("summaryReportMail.noCategories"),  translation.Translate("summaryReportMail.top3Categories"),
            translation.Translate("summaryReportMail.workTimeViolations"), translation.Translate("summaryReportMail.startEndViolations"),
            translation.Translate("summaryReportMail.lateArrivalTitle"), translation.Translate("summaryReportMail.earlyLeaveTitle"),
            translation.Translate("user"), translation.Translate("summaryReportMail.actualWorkTime"), translation.Translate("summaryReportMail.expectedWorkTime"),
            translation.Translate("summaryReportMail.difference"), translation.Translate("summaryReportMail.onLeave"), translation.Translate("summaryReportMail.missingData"),
            translation.Translate("summaryReportMail.workStatus"),  translation.Translate("summaryReportMail.top3Productive"), translation.Translate("summaryReportMail.noWorkStatusText"), translation.Translate("summaryReportMail.noWorkTimeViolations"),
            translation.Translate("summaryReportMail.noStartEndTimeViolations"), translation.Translate("viewMore"), translation.Translate("summaryReportMail.overtime"),
            translation.Translate("summaryReportMail.workDays"), translation.Translate("summaryReportMail.workFreeDays"),
            translation.Translate("summaryReportMail.workingDays"), translation.Translate("summaryReportMail.noMissingData"),
            translation.Translate("summaryReportMail.noLeaves"));
        // A new RangeService is created per call; both counts cover only the current interval, and
        // they are the array lengths of the returned day lists.
        RangeService rangeService = _rangeServiceProvider.Create();
        int workingDays = rangeService.GetWorkDays(mailPeriod.Current.Start, mailPeriod.Current.End).Length;
        int workFreeDays = rangeService.GetWorkFreeDays(mailPeriod.Current.Start, mailPeriod.Current.End, false).Length;
        
        
        TeamReportRangeMailModel model = new(teamName, translations,
            GetUrls(mailPeriod.Current, teamId), workingDays,
            workFreeDays, comparison,
            startEndViolations, workTimeViolations, missingData, usersOnLeave, teamTopCategory, upcomingLeaveModel);
        // Arrow attachments come from the same comparison object placed in the model, so the icons
        // sent match the directions shown.
        return new TeamReportMailModel(mailTranslations.Subject, mailTranslations.Title, mailTranslations.Subtitle,
            period, model, translation, GetArrowIcons(comparison).ToArray());
    }


    /// <summary>
    /// Carries the period-specific subject, title, subtitle and the two column labels from
    /// GetMailingPeriodTranslation back to GetAsync.
    /// </summary>
    private record MailPeriodRangeTranslations(string Subject, string Title, string Subtitle, string CurrentPeriodText, string PreviousPeriodText);

    /// <summary>
    /// Yields at most two attachments: the right chevron once if any of the six comparisons is
    /// Bigger, the left chevron once if any is Smaller. Mixed results give both, and when no
    /// comparison is Bigger or Smaller nothing is attached.
    /// </summary>
    private IEnumerable<Attachment> GetArrowIcons(TeamReportMailRangeComparisonModel comparison)
    {

        if (comparison.CurrentNoOfWorkingDaysComparison == ComparisonResult.Bigger ||
            comparison.CurrentOvertimeComparison == ComparisonResult.Bigger ||
            comparison.CurrentTotalHoursComparison == ComparisonResult.Bigger ||
            comparison.CurrentActivePercentageComparison == ComparisonResult.Bigger ||
            comparison.CurrentProductivePercentageComparison == ComparisonResult.Bigger ||
            comparison.CurrentWorkPlaceComparison == ComparisonResult.Bigger)
        {
            yield return MailAttachmentHelper.ChevronRightMjml;
        }

        if (comparison.CurrentNoOfWorkingDaysComparison == ComparisonResult.Smaller ||
            comparison.CurrentOvertimeComparison == ComparisonResult.Smaller ||
            comparison.CurrentTotalHoursComparison == ComparisonResult.Smaller ||
            comparison.CurrentActivePercentageComparison == ComparisonResult.Smaller ||
            comparison.CurrentProductivePercentageComparison == ComparisonResult.Smaller ||
            comparison.CurrentWorkPlaceComparison == ComparisonResult.Smaller)
        {
            yield return MailAttachmentHelper.ChevronLeftMjml;
        }
        
    }
    
    /// <summary>
    /// Builds all ten links for the same interval and team; the argument order must match the urls
    /// model constructor.
    /// </summary>
    private TeamReportRangeMailUrlsModel GetUrls(Interval<DateOnly> interval, int? teamId )
    {
        return new TeamReportRangeMailUrlsModel(GetTeamLeaveUrl(interval, teamId), GetStartEndUrl( interval, teamId), GetOvertimeUrl( interval, teamId), GetAttendanceUrl(interval, teamId),
            GetWorkplacesUrl(interval, teamId), GetProductivityUrl(interval, teamId), GetActiveTimeUrl(interval, teamId), GetCategoriesUrl(interval, teamId),
            GetTotalHoursUrl(interval, teamId), GetDailyStatusUrl(interval, teamId));
    }

    /// <summary>
    /// Result shape: trimmed server URL, then "/private", the suffix,
    /// "?groupBy=2&amp;from=F&amp;to=T", and "&amp;teamId=N" only when the id is neither null nor
    /// 0. For example suffix "/teams/overtime" with teamId 7 gives
    /// S/private/teams/overtime?groupBy=2&amp;from=F&amp;to=T&amp;teamId=7.
    /// </summary>
    private string GetUrl(string suffix, Interval<DateOnly> interval, int? teamId)
    {
                 
        // Trailing slashes are removed so that appending "/private" never produces a double slash.
        string serverUrl = _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');

        string action = suffix;
        string from = interval.Start.ToString(_dateFormat);
        string to = interval.End.ToString(_dateFormat);
        // Zero is treated like null here, so a team id of 0 produces a link without a team filter.
        bool isTeamIdEmpty = teamId is null or 0;

        string url = serverUrl + "/private" + action + $"?groupBy=2&{$"from={from}&to={to}" }" + (isTeamIdEmpty ? "" : $"&teamId={teamId}");
        return url;
    }
    
    private string GetWorkplacesUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/workplaces", interval, teamId);
    }

    private string GetAttendanceUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/attendance", interval, teamId);
    }

    private string GetProductivityUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/productivity", interval, teamId);
    }

    private string GetCategoriesUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/categories", interval, teamId);
    }

    private string GetOvertimeUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/overtime", interval, teamId);
    }

    private string GetStartEndUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/startEnd", interval, teamId);
    }

    private string GetTeamLeaveUrl(Interval<DateOnly> interval, int? teamId)
    {
        // The leave link goes to the personal calendar path rather than a teams path, but still
        // receives the same interval and team parameters.
        return GetUrl("/personal/calendar", interval, teamId);
    }
    
    private string GetActiveTimeUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/active-time", interval, teamId);
    }

    private string GetTotalHoursUrl(Interval<DateOnly> interval, int? teamId)
    {
        return GetUrl("/teams/totalHours", interval, teamId);
    }
    
    private string GetDailyStatusUrl(Interval<DateOnly> interval, int? teamId)
    {
        // The daily status link points to the team overview page.
        return GetUrl("/teams/overview", interval, teamId);
    }

    /// <summary>
    /// Chooses texts by the period MailPeriod reports, not by the raw argument given to GetAsync.
    /// The weekly subtitle uses the "O" pattern, which for DateOnly is the ISO year-month-day form,
    /// and ends with a trailing space. The monthly "Y" pattern and the annual year use the current
    /// thread culture, not the Translation passed in.
    /// </summary>
    private MailPeriodRangeTranslations GetMailingPeriodTranslation(MailPeriod mailPeriod, ITranslation translation)
    {
        switch (mailPeriod.ReportPeriod)
        {
            case MailReportPeriod.Weekly:
                return new MailPeriodRangeTranslations(
                    translation.Translate("emailMessage.weeklyReport"),
                    translation.Translate("emailMessage.weeklyReportFor"),
                    $"{mailPeriod.Current.Start.ToString("O")} - {mailPeriod.Current.End.ToString("O")} ",
                    translation.Translate("emailMessage.thisWeek"),
                    translation.Translate("emailMessage.previousWeek")
                );
            case MailReportPeriod.Monthly:
                return new MailPeriodRangeTranslations(
                    translation.Translate("emailMessage.monthlyReport"),
                    translation.Translate("emailMessage.monthlyReportFor"),
                    mailPeriod.Current.Start.ToString("Y"),
                    translation.Translate("emailMessage.thisMonth"),
                    translation.Translate("emailMessage.previousMonth")
                );
            case MailReportPeriod.Annual:
                return new MailPeriodRangeTranslations(
                    translation.Translate("emailMessage.annualReport"),
                    translation.Translate("emailMessage.annualReportFor"),
                    mailPeriod.Current.Start.ToString("yyyy"),
                    translation.Translate("emailMessage.thisYear"),
                    translation.Translate("emailMessage.previousYear"));
            // Any other period, such as a daily one, throws here, so GetAsync must only be called
            // with weekly, monthly or annual periods.
            default: throw new ArgumentOutOfRangeException(nameof(mailPeriod));
        }
    }
}
