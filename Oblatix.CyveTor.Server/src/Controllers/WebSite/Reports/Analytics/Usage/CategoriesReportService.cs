/*
 * Builds usage reports that group tracked hours by user-defined category folders.
 * GetGroupKeysAsync runs a top-groups query for projects, time categories and tags through
 * GetAllGroupsAsync. Each result is tagged with a CategoryGroupKey made of the group type's schema
 * name and a hash of the result's key. GetGroupsInCategoryAsync keeps only the groups filed in one
 * folder, while GetFoldersAsync sums hours per category. Both then turn HourPercentage into each
 * row's share of the hours they return.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Categories;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class GroupInfo
{
    public string Title { get; set; }
}

public class GroupReportViewModel
{
    public int DisplayKeyId { get; set; }

    public string DisplayKey { get; set; }

    public string DisplayName { get; set; }

    public string Color { get; set; }

    public double TotalHours { get; set; }

    public double HourPercentage { get; set; }

    public string IconHash { get; set; }

    public ReportGroupType GroupType { get; set; }

    public GroupReportViewModel()
    {
    }

    /// <summary>
    /// With totalHours given, HourPercentage is this group's share as a fraction, so 3 of 12 hours
    /// gives 0.25; without it the query's own HourPercentage is kept.
    /// </summary>
    public GroupReportViewModel(GroupReportResult result, ReportGroupType groupType, double? totalHours = null)
    {
        DisplayKeyId = result.CommonId;
        DisplayKey = result.Key;
        DisplayName = result.Name;
        Color = result.Color;
        IconHash = result.IconHash;
        TotalHours = result.TotalHours;
        HourPercentage = totalHours.HasValue ? result.TotalHours / totalHours.Value : result.HourPercentage;
        GroupType = groupType;
    }
}

public class CategoryReportViewModel
{
    public int DisplayKeyId { get; set; }

    /// <summary>
    /// Computed on every read from DisplayName, so reading it while DisplayName is null throws.
    /// </summary>
    public string DisplayKey => DisplayName.ToLower();

    public string DisplayName { get; set; }

    public string Color { get; set; }

    public double TotalHours { get; set; }

    public double HourPercentage { get; set; }
}

public class CategoriesReportViewModel
{
    public bool CategoriesDefined { get; set; }

    public CategoryReportViewModel[] Categories { get; set; }
}

public class CategoriesReportService
{
    private readonly TopGroupsReports _topGroupsReports;
    private readonly AnalyticsService _analyticsService;
    private readonly ICategoryDatabase _categoryDatabase;

    public CategoriesReportService(TopGroupsReports topGroupsReports, AnalyticsService analyticsService, ICategoryDatabase categoryDatabase)
    {
        _topGroupsReports = topGroupsReports;
        _analyticsService = analyticsService;
        _categoryDatabase = categoryDatabase;
    }

    public async Task<GroupReportViewModel[]> GetGroupsInCategoryAsync(
        string folderName,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("CategoriesReportService.GetGroupsInCategoryAsync");

        // Only groups filed under folderName are loaded; they act as the filter for the report
        // rows below.
        var groups = await _categoryDatabase.GetCategoryGroupsAsync(folderName, cancellationToken).ConfigureAwait(false);
        // Keyed by the full CategoryGroupKey (schema name plus hash), so a project, time category or
        // tag with the same hash stay apart. ToDictionary throws if two groups in the folder share a
        // key.
        var groupFolderIds = groups.ToDictionary(g => g.CategoryGroupKey, g => g);
        var groupKeys = await GetGroupKeysAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        // No total is passed to the constructor, so HourPercentage first holds the query's value,
        // and the loop below overwrites it. Rows keep the order projects, time categories, tags.
        var reports = groupKeys.Where(x => groupFolderIds.ContainsKey(x.Item1)).Select(x => new GroupReportViewModel(x.Item2, x.Item3)).ToArray();
        var totalHours = reports.Sum(r => r.TotalHours);
        // Percentages are relative to this folder's hours only: rows of 2 and 6 hours get 0.25 and
        // 0.75. With no rows or zero hours, the query's percentages are left as they are.
        if (totalHours > 0)
        {
            reports.Each(r => r.HourPercentage = r.TotalHours / totalHours);
        }

        return reports;
    }

    public async Task<CategoriesReportViewModel> GetFoldersAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("CategoriesReportService.GetFoldersAsync");

        var categories = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false);
        var groupKeys = await GetGroupKeysAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        // Groups are looked up by the keys that had usage in the range, so groups with no hours
        // never reach the folders.
        var groups = await _categoryDatabase.GetCategoryGroupsAsync(groupKeys.Select(g => g.Item1).ToArray(), cancellationToken).ConfigureAwait(false);
        // Keyed by the full CategoryGroupKey (schema name plus hash), as in
        // GetGroupsInCategoryAsync. Duplicate keys make ToDictionary throw.
        var groupFolderIds = groups.ToDictionary(g => g.CategoryGroupKey, g => g);
        // Group rows are summed per category id. First throws if a group points at a category id
        // missing from the loaded categories. Color is fixed to black for every folder.
        var folders = groupKeys
            .Where(x => groupFolderIds.ContainsKey(x.Item1))
            .GroupBy(x => groupFolderIds[x.Item1].CategoryId)
            .Select(g => new CategoryReportViewModel
            {
                DisplayKeyId = g.Key,
                DisplayName = categories.First(x => x.CategoryId == g.Key).Name,
                Color = "#000000",
                TotalHours = g.Sum(x => x.Item2.TotalHours)
            })
            .ToArray();

        // Calculate percentage
        var totalHours = folders.Sum(r => r.TotalHours);
        // When all folders add up to zero hours, HourPercentage stays at its default of 0.
        if (totalHours > 0)
        {
            folders.Each(r => r.HourPercentage = r.TotalHours / totalHours);
        }

        // CategoriesDefined reflects whether any category exists at all, so it can be true while
        // Categories is empty.
        return new CategoriesReportViewModel { CategoriesDefined = categories.Any(), Categories = folders };
    }

    private async Task<Tuple<CategoryGroupKey, GroupReportResult, ReportGroupType>[]> GetAllGroupsAsync(
        ReportGroupType groupType,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"GetAllGroupsAsync.{groupType}");

        var reportQuery = await _analyticsService.CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken, false).ConfigureAwait(false);
        var reportsResults = await _topGroupsReports.GetAsync(
            new GetTopGroupsQuery(
                from.ToDate(),
                to.ToDate(),
                AnalyticsService.ParseDaysOfWeek(daysOfWeek),
                AnalyticsService.ParseHoursOfDay(hoursOfDay),
                int.MaxValue,
                null,
                reportQuery),
            cancellationToken).ConfigureAwait(false);
        // Checked only after the query has run, because the schema name below needs the group
        // type.
        if (reportQuery.GroupType == null)
        {
            throw new InvalidOperationException("CommonReportQuery.GroupType must not be null.");
        }

        var schemaName = ReportGroupTypeMap.GetSchemaName(reportQuery.GroupType.Value);
        // The result's key is hashed so it fits CategoryGroupKey. The same key under different
        // group types still gives distinct keys because the schema name differs.
        var groupKeyHash = reportsResults.GroupReportResults.Select(g => new {Group = g, KeyHash = ReportHelper.CreateKeyHash(g.Key)});
        return groupKeyHash.Select(g => Tuple.Create(new CategoryGroupKey(schemaName, g.KeyHash), g.Group, groupType)).ToArray();
    }

    private async Task<Tuple<CategoryGroupKey, GroupReportResult, ReportGroupType>[]> GetGroupKeysAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("CategoriesReportService.GetGroupKeys");

        // The three queries run one after another, each awaited before the next starts. Their
        // concatenated order sets the row order seen by the callers.
        var projects = await GetAllGroupsAsync(ReportGroupType.Project, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        var timeCategories = await GetAllGroupsAsync(ReportGroupType.TimeCategory, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        var tags = await GetAllGroupsAsync(ReportGroupType.Tag, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        return projects.Concat(timeCategories).Concat(tags).Select(gk => Tuple.Create(gk.Item1, gk.Item2, gk.Item3)).ToArray();
    }
}
