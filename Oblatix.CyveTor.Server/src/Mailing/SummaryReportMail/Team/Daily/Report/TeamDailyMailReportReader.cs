/*
 * Gathers per-user day work summaries over a window from one month before today to seven days
 * after it, and returns null when there are none. From those summaries it takes the latest earlier
 * day on which someone should be at work. It then fetches productivity, workplace and category
 * data for the span from that day to today. Report categories are ordered, user names and leaves
 * overlapping the window are resolved, and everything goes into a TeamDailyMailReport. One
 * timeline filter, built first, scopes every data query.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Filtering;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

/// <summary>
///     Retrieves all data required for team daily summary mail report
/// </summary>
public class TeamDailyMailReportReader(
    DayWorkSummaryReader dayWorkSummaryReader,
    ProductivitySourceDataService productivitySourceDataService,
    CategoriesSourceDataService categoriesSourceDataService,
    DayWorkplaceSummaryReader dayWorkplaceSummaryReader,
    GlobalAppSettings globalAppSettings,
    IUserDatabase userDatabase,
    TranslationCache translationCache,
    LeaveService leaveService,
    IMultitenancySettings multitenancySettings,
    ITenantAccessor tenantAccessor,
    TimelineFilterFactory timelineFilterFactory
)
{
    /// <summary>
    ///     Gets data for team daily summary report. Returns null if there is no work data for the report, rather than
    ///     building full report, which would only waste resources.
    /// </summary>
    public async Task<TeamDailyMailReport?> GetAsync(DateOnly today, int? teamId, CancellationToken cancellationToken = default)
    {
        // The leave window reaches back this many months from today, and the work summary query
        // starts at the same point.
        const int leaveTimeRangeMonths = 1;
        // How far past today the summary query reaches; the leave filter below uses the same span
        // as a literal 7.
        const int dayCount = 7;

        var from = today.AddMonths(-leaveTimeRangeMonths);
        // With multitenancy on, the filter covers only the tenant's user and teamId is ignored; an
        // unset tenant user throws InvalidOperationException. Otherwise the filter is built from
        // teamId.
        var timelineFilter = multitenancySettings.Enabled
            ? await timelineFilterFactory.CreateAsync(
                (Operation?)Operation.ViewTimelines,
                TimelineFilterUiFactory.CreateTimelineFilters(null, [tenantAccessor.Tenant.UserId ?? throw new InvalidOperationException("Tenant not set")]),
                cancellationToken: cancellationToken)
            : await timelineFilterFactory.CreateAsync(
                (Operation?)Operation.ViewTimelines,
                TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds: null),
                cancellationToken: cancellationToken);

        // Summaries are grouped by user, so the dictionary keys are the user ids later used to
        // load display names.
        var query = DayWorkSummaryQuery.GroupByUser(from, today.AddDays(dayCount)) with { Filter = timelineFilter };
        var allDayWorkSummaries = await dayWorkSummaryReader.GetAsync(query, cancellationToken).ConfigureAwait(false);

        // An empty result means nobody in the filter has work data in the window, so every later
        // query is skipped.
        if (allDayWorkSummaries.Count == 0)
        {
            return null;
        }

        // Latest work day before today, used for comparison with today
        var previousWorkDaySummaryDate = allDayWorkSummaries.SelectMany(c => c.Value)
            .OrderByDescending(d => d.Date)
            .FirstOrDefault(d => d.ShouldBeAtWork && d.Date < today)?
            .Date;

        // If there is no earlier workday, the span collapses to today alone. The report still
        // receives the nullable date, so it can tell there was no previous day.
        var previousWorkDay = previousWorkDaySummaryDate ?? today;
        var productivityData = await productivitySourceDataService.GetAsync(previousWorkDay, today, timelineFilter, null, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        var workplaces = await dayWorkplaceSummaryReader.GetAsync(timelineFilter, previousWorkDay, today, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var categoriesData = await categoriesSourceDataService.GetAsync(previousWorkDay, today, timelineFilter, null, null, cancellationToken: cancellationToken).ConfigureAwait(false);

        var settingsSnapshot = globalAppSettings.GetSnapshot();
        var categories = settingsSnapshot
            .GetReportCategories(categoriesData.Translation)
            .OrderBy(c => c.Name)
            .Select(CategoryModel.Create)
            .ToArray();
        // Category ids are ordered by their total time in categoriesData.Times, largest first;
        // categories is already sorted by name.
        var categoryDisplayOrder = categories.Select(c => c.Id).GetOrderByTotalTimeDescending(categoriesData.MustNotBeNull().Times).ToArray();
        // Only users that have summaries are loaded, so the name map covers exactly the dictionary
        // keys.
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(allDayWorkSummaries.Keys.ToArray()), cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if the user query returns the same UserId twice.
        var displayNamesByUserId = users.ToDictionary(u => u.UserId, u => u.DisplayName);

        var allLeaves = await leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Keeps leaves that overlap the window: a leave starting no later than today plus seven
        // days and ending no earlier than from.
        var leaves = allLeaves.Where(l => l.From <= today.AddDays(7) && l.To >= from).ToArray();
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        return new TeamDailyMailReport(allDayWorkSummaries, displayNamesByUserId, leaves, today, previousWorkDaySummaryDate, translation, workplaces, productivityData.Times,
            categoriesData.Times, categories, categoryDisplayOrder, settingsSnapshot);
    }
}
