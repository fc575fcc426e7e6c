/*
 * Assembles the data for one user's daily summary report mail, or returns null when the user or
 * the report data cannot be found. GetAsync loads the user and builds the mail period from the
 * requested period, the current date, the configured first day of week and the force flag. It then
 * reads productivity assignments and the report for the current and previous intervals, turns the
 * report's parts into section models and adds translated labels and links to detail pages. The
 * links all cover the current interval and the single user. Which arrow icons get attached depends
 * on the comparison model.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;

public class PersonalDailyReportMailBuilder
{
    private readonly GlobalAppSettings _appSettings;
    private readonly string _dateFormat;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly IUserDatabase _userDatabase;
    private readonly PersonalDailyMailReportReader _personalDailyMailReportReader;

    public PersonalDailyReportMailBuilder(
        GlobalAppSettings appSettings,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        IUserDatabase userDatabase,
        PersonalDailyMailReportReader personalDailyMailReportReader)
    {
        _appSettings = appSettings;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _userDatabase = userDatabase;
        _personalDailyMailReportReader = personalDailyMailReportReader;
        // Fixed format for the from/to query values in GetUrl; '-' is a literal here, so the
        // output does not pick up the culture's date separator.
        _dateFormat = "yyyy-MM-dd";
    }

    /// <summary>
    /// Returns null in two cases: the user does not exist, or the report reader yields no report.
    /// Otherwise it returns a model whose subject is the translated daily-report title plus the
    /// formatted current interval.
    /// </summary>
    public async Task<PersonalDailyReportMailModel?> GetAsync(
        DateOnly currentDate,
        int userId,
        MailReportPeriod period,
        bool forceCurrentPeriod,
        Translation translation,
        CancellationToken cancellationToken)
    {
        var user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);

        // An unknown user stops the build before settings, productivity assignments or report data
        // are read.
        if (user == null)
        {
            return null;
        }

        // The snapshot is taken once, so first day of week, workplace flag and decimal separator
        // all come from the same settings state.
        var snapshot = _appSettings.GetSnapshot();
        var mailPeriod = new MailPeriod(period, currentDate, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // A user who exists but has no report data also gets no mail model; the caller sees null
        // in both cases.
        if (await _personalDailyMailReportReader.GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, cancellationToken).ConfigureAwait(false) is not { } report)
        {
            return null;
        }

        var leaveModel = PersonalReportDailyMailLeaveModel.Create(report.GetUpcomingUserLeave());
        // This comparison model also decides which arrow icons are attached below.
        var comparisonResult = PersonalReportMailDailyComparisonModel.Create(report.GetComparisonData(), snapshot, snapshot.GetWorkplaceEnabled(), productivityAssignments.IsProductivityDefined, translation);
        var overtimeBalanceAndTotalHoursModel = PersonalReportDailyOvertimeBalanceAndTotalHoursModel.Create(
            report.GetWeekMonthOvertimeAndTotalHours());

        var categoriesComparison = report.GetCategoriesComparison();
        // The categories section stays null when the report has no categories comparison, and the
        // null is passed through to the model.
        var categories = categoriesComparison == null ? null : PersonalReportDailyMailCategoriesModel.Create(categoriesComparison);
        var untaggedTime = PersonalReportDailyMailUntaggedTimeModel.Create(report.GetUntaggedData(), GetUntaggedTimeUrl(mailPeriod.Current, userId), snapshot.GetDisplayDecimalSeparator());

        var model = new PersonalReportDailyMailModel(
            user.DisplayName,
            GetUrls(mailPeriod.Current, userId),
            translation.Translate("myDashboard.overtimeBalance"),
            translation.Translate("weekly"),
            translation.Translate("monthly"),
            translation.Translate("today"),
            translation.Translate("myDashboard.previousWorkDay"),
            translation.Translate("summaryReportMail.leave"),
            translation.Translate("summaryReportMail.noUpcomingLeave"),
            translation.Translate("summaryReportMail.noCategories"),
            translation.Translate("summaryReportMail.top3Categories"),
            translation.Translate("summaryReportMail.untaggedTime"),
            translation.Translate("summaryReportMail.youCanFinishTaggingText"),
            translation.Translate("summaryReportMail.here"),
            translation.Translate("emailMessage.totalWorkHours"),
            leaveModel,
            comparisonResult,
            overtimeBalanceAndTotalHoursModel,
            categories,
            untaggedTime);

        // The subject's date range uses the caller's period converted to a mailing range type,
        // applied to the current interval's start and end.
        var dateInterval = DateRangeHelper.Format(period.ToMailingDateRangeType(), new Interval<DateOnly>(mailPeriod.Current.Start, mailPeriod.Current.End), translation);

        // The subtitle uses ToString("D"), which follows the current culture's long date pattern
        // rather than the Translation. Period is set to Daily here whatever period was passed in.
        return new PersonalDailyReportMailModel(
            translation.Translate("emailMessage.dailyReport") + " - " + dateInterval,
            translation.Translate("emailMessage.dailyReportFor"),
            mailPeriod.Current.Start.ToString("D"),
            MailReportPeriod.Daily,
            model,
            translation,
            GetArrowIcons(comparisonResult).ToArray());
    }

    /// <summary>
    /// Yields at most two attachments, and each at most once: the right chevron if any of the six
    /// comparisons is Bigger, the left chevron if any is Smaller. When no comparison is Bigger or
    /// Smaller, nothing is yielded; when both occur, both are yielded.
    /// </summary>
    private IEnumerable<Attachment> GetArrowIcons(PersonalReportMailDailyComparisonModel dailyComparison)
    {
        if (
            dailyComparison.CurrentOvertimeComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentTimeAtWorkComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentStartedComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentEndedComparison == ComparisonResult.Bigger ||
            dailyComparison.CurrentWorkPlaceComparison == ComparisonResult.Bigger)
        {
            yield return MailAttachmentHelper.ChevronRightMjml;
        }

        if (
            dailyComparison.CurrentOvertimeComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentTimeAtWorkComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentStartedComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentEndedComparison == ComparisonResult.Smaller ||
            dailyComparison.CurrentWorkPlaceComparison == ComparisonResult.Smaller)
        {
            yield return MailAttachmentHelper.ChevronLeftMjml;
        }
    }

    /// <summary>
    /// Every link covers the same current interval and user, so each detail page opens on the
    /// period the mail reports.
    /// </summary>
    private PersonalReportDailyMailUrlsModel GetUrls(Interval<DateOnly> interval, int userId) => new(
        GetLeaveUrl(interval, userId),
        GetStartEndUrl(interval, userId),
        GetOvertimeUrl(interval, userId),
        GetAttendanceUrl(interval, userId),
        GetWorkplacesUrl(interval, userId),
        GetProductivityUrl(interval, userId),
        GetActiveTimeUrl(interval, userId),
        GetCategoriesUrl(interval, userId),
        GetTotalHoursUrl(interval, userId));

    /// <summary>
    /// Drops any trailing '/' from the server URL so exactly one slash precedes "private". The
    /// settings snapshot is read again on each call. Every link gets the same groupBy value, the
    /// interval start and end as from and to, and one user id; for user 42 the query ends
    /// "&amp;userIds=42".
    /// </summary>
    private string GetUrl(string url, Interval<DateOnly> range, int userId) =>
        _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/') + "/private" + url +
        "?groupBy=2" +
        "&from=" + range.Start.ToString(_dateFormat) +
        "&to=" + range.End.ToString(_dateFormat) +
        "&userIds=" + $"{userId}";

    private string GetWorkplacesUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/workplaces", range, userId);

    private string GetAttendanceUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/attendance", range, userId);

    private string GetProductivityUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/productivity", range, userId);

    private string GetCategoriesUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/categories", range, userId);

    private string GetOvertimeUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/overtime", range, userId);

    private string GetStartEndUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/startEnd", range, userId);

    private string GetLeaveUrl(Interval<DateOnly> range, int userId) => GetUrl("/leave/leave", range, userId);

    private string GetActiveTimeUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/active-time", range, userId);

    private string GetTotalHoursUrl(Interval<DateOnly> range, int userId) => GetUrl("/teams/totalHours", range, userId);

    private string GetUntaggedTimeUrl(Interval<DateOnly> range, int userId) => GetUrl("/tags/untaggedTime", range, userId);
}
