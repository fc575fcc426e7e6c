/*
 * Builds the "top groups" usage report by querying each requested group type separately and
 * merging the results into one ranked, paged list. Each group type gets its own report query from
 * AnalyticsService, which TopGroupsReports then runs. All rows are sorted together by total hours
 * before the page is cut. A second path returns the top categories from CategoriesReportService,
 * or null when no categories are defined.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class TopGroupsReportService
{
    private readonly AnalyticsService _analyticsService;
    private readonly TopGroupsReports _topGroupsReports;
    private readonly CategoriesReportService _categoriesReportService;

    public TopGroupsReportService(AnalyticsService analyticsService, TopGroupsReports topGroupsReports,
        CategoriesReportService categoriesReportService)
    {
        _analyticsService = analyticsService;
        _topGroupsReports = topGroupsReports;
        _categoriesReportService = categoriesReportService;
    }

    /// <summary>
    /// The grand total passed to every view model sums all queried group types, so each row is set
    /// against the combined hours. An empty groupTypes array yields an empty result.
    /// </summary>
    public async Task<GroupReportViewModel[]> GetReportAsync(ReportGroupType[] groupTypes, int? teamId,
        string[] userIds, DateOnly? from, DateOnly? to, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int startAt,
        int maxResultCount, string filter,
        CancellationToken cancellationToken)
    {
        List<TopGroupsReportsResult> results = [];
        foreach (var groupType in groupTypes)
        {
            var reportQuery =
                await _analyticsService.CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken);
            if (reportQuery.GroupType is null)
            {
                // Thrown before the query runs, so a query without a group type never reaches
                // TopGroupsReports.
                throw new InvalidOperationException("CommonReportQuery.GroupType must not be null.");
            }

            // Each type fetches startAt + maxResultCount rows, not just one page, so the merged
            // global ranking stays correct. For example, startAt 20 and maxResultCount 10 fetch 30
            // rows per type, and the Skip(20).Take(10) below then picks positions 21 to 30 across
            // all types.
            var result = await _topGroupsReports.GetAsync(
                new GetTopGroupsQuery(from?.ToDate(), to?.ToDate(), daysOfWeek, hoursOfDay,
                    startAt + maxResultCount, filter,
                    reportQuery), cancellationToken);
            results.Add(result);
        }

        double totalHours = results.Sum(x => x.TotalHours);
        // Paging happens only after merging and sorting by TotalHours, because a per-type page
        // would drop rows that rank higher overall.
        var foldersToReturn = results.SelectMany(x => x.GroupReportResults)
            .OrderByDescending(g => g.TotalHours)
            .Select(g => new
                { Group = g, Key = ReportHelper.CreateKeyHash(g.Key) }).Skip(startAt).Take(maxResultCount)
            .ToArray();
        return foldersToReturn.Select(x =>
            new GroupReportViewModel(x.Group, x.Group.ReportGroupType, totalHours)).ToArray();
    }

    /// <summary>
    /// Takes no startAt, so it always returns the first maxResultCount categories.
    /// </summary>
    public async Task<GroupReportViewModel[]?> GetCategoriesReportAsync(
        DateOnly from, DateOnly to, int? teamId, string[] userIds, int maxResultCount,
        string? daysOfWeek, string? hoursOfDay,
        CancellationToken cancellationToken)
    {
        var serverWorkSummaryCategories =
            await _categoriesReportService
                .GetFoldersAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken)
                .ConfigureAwait(false);

        if (!serverWorkSummaryCategories.CategoriesDefined)
        {
            // Null, unlike an empty array, tells the caller that categories are not configured at
            // all.
            return null;
        }

        return
            serverWorkSummaryCategories.Categories
                .OrderByDescending(sf => sf.HourPercentage).Take(maxResultCount)
                .Select(sf => new GroupReportViewModel
                {
                    DisplayKey = sf.DisplayKey,
                    DisplayKeyId = sf.DisplayKeyId,
                    DisplayName = sf.DisplayName,
                    Color = sf.Color,
                    GroupType = ReportGroupType.Category,
                    TotalHours = sf.TotalHours,
                    HourPercentage = sf.HourPercentage
                }).ToArray();
    }
}
