/*
 * Streams one user's productivity and category activity as time intervals tagged with a
 * caller-chosen group type. It loads the user and keeps only the application and document
 * timelines that the user owns and that pass the view-timelines filter. Next it resolves the
 * user's effective assignments and has a group provider, taken from the service provider, map them
 * to groups. Finally it reads report activities and their common groups, keeps those that map to a
 * group, and joins each group's intervals before yielding them.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public class ProductivityAndCategoriesActivityReader
{
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineService _timelineService;
    private readonly ProductivityAssignmentsReader _assignmentsReader;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    /// <summary>
    /// Used at call time because the group provider's type depends on the generic TGroup of each
    /// call.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ReportService _reportService;
    private readonly IActivityReportDatabase _activityReportDatabase;

    public ProductivityAndCategoriesActivityReader(IUserDatabase userDatabase,
        ITimelineService timelineService,
        ProductivityAssignmentsReader assignmentsReader,
        TimelineFilterFactory timelineFilterFuncFactory,
        IServiceProvider serviceProvider,
        ReportService reportService,
        IActivityReportDatabase activityReportDatabase)
    {
        _userDatabase = userDatabase;
        _timelineService = timelineService;
        _assignmentsReader = assignmentsReader;
        _timelineFilterFactory = timelineFilterFuncFactory;
        _serviceProvider = serviceProvider;
        _reportService = reportService;
        _activityReportDatabase = activityReportDatabase;
    }

    /// <summary>
    /// Yields nothing when the user is missing, when no timeline qualifies, or when no assignment
    /// maps to a group. In each of these cases no report is read.
    /// </summary>
    public async IAsyncEnumerable<ProductivityAndCategoriesActivity<TGroup>> GetActivitiesAsync<TGroup>(int userId, DateTime fromTime, DateTime toTime, string? cacheId = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)

        where TGroup : IProductivityAndCategoriesGroup
    {
        var user = await _userDatabase.GetUserAsync(userId, cancellationToken);
        if (user == null)
        {
            yield break;
        }

        var timelineOperationFilter = await _timelineFilterFactory.CreateForOperationAsync(Operation.ViewTimelines, cancellationToken);

        // A timeline must pass the operation filter, belong to userId and be of type Applications
        // or Documents.
        var normalTimelines = (await _timelineService.GetTimelinesAsync(cancellationToken))
            .Where(t => timelineOperationFilter(t) && t.OwnerId == userId
                        && t.Schema.Type.Name is
                            Timeline.TimelineTypes.Applications
                            or
                            Timeline.TimelineTypes.Documents)
            .ToArray();
        if (!normalTimelines.Any())
        {
            yield break;
        }

        var activityAnalyzer = _serviceProvider.GetRequiredService<IProductivityAndCategoriesActivityReaderGroupProvider<TGroup>>();

        var assignments = (await _assignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false)).All;

        // One user is passed in, so Single expects exactly one entry back and throws if the
        // resolver returns none or several.
        var assignmentsByUserId = AssignmentResolver.GetEffectiveAssignmentsByUserId(new[] { user }, assignments).Single().Value;

        var groupByAssignmentGroup = await GetGroupsAsync(assignmentsByUserId, activityAnalyzer, cancellationToken).ConfigureAwait(false);

        if (!groupByAssignmentGroup.Any())
        {
            yield break;
        }

        var sourceActivities = await GetActivitiesAsync(normalTimelines, fromTime, toTime, cancellationToken).ConfigureAwait(false);

        // Activities whose CommonGroupId has no loaded common group get null here and are dropped.
        // For example, an activity whose common group is a Category with key K is looked up as
        // AssignmentGroup(Category converted by ToAssignmentGroupType, K). If no TGroup is mapped
        // to that key, the activity is dropped too.
        var activities = sourceActivities.Activities
            .Select(a => (Activity: a, CommonGroup: sourceActivities.CommonGroupByCommonId.GetValueOrDefault(a.CommonGroupId)))
            .Where(x => x.CommonGroup?.ReportGroupType is ProductivityReportGroup.ReportGroupTypes.Category or ProductivityReportGroup.ReportGroupTypes.Application)
            .Select(x => (x.Activity, Group: groupByAssignmentGroup.GetValueOrDefault(new AssignmentGroup(x.CommonGroup!.ReportGroupType.ToAssignmentGroupType(), x.CommonGroup.GroupKey))))
            .Where(x => x.Group is not null)
        ;

        // Rows are grouped by their TGroup, and each group's intervals go through JoinIntervals.
        // One activity is yielded for each resulting interval, not for each source row.
        var joinedActivities = activities.Select(x => (Group: x.Group!, Interval: Interval.Create(x.Activity.StartTime, x.Activity.EndTime)))
            .GroupBy(x => x.Group)
            .Select(g => (Group: g.Key, Intervals: g.Select(x => x.Interval).JoinIntervals()))
            .SelectMany(x => x.Intervals.Select(i => new ProductivityAndCategoriesActivity<TGroup>(x.Group!, i.Start, i.End)))
        ;

        foreach (var a in joinedActivities)
        {
            yield return a;
        }
    }

    /// <summary>
    /// Calls the report wait for each timeline before querying, then loads activities for all
    /// timeline keys in the time range. Only the common groups referenced by those activities are
    /// fetched.
    /// </summary>
    private async Task<ProductivityActivities> GetActivitiesAsync(IReadOnlyList<Timeline> timelines, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {            
        using var _ = Profiler.Task($"{nameof(ProductivityAndCategoriesActivityReader)}.{nameof(GetActivitiesAsync)}(timelines, fromTime, toTime)");

        using (Profiler.Task("WaitForReportsAsync"))
        {
            foreach (var t in timelines)
            {
                // Waits run one timeline after another, each with a five-second timeout. The
                // sequence is null when the timeline has no last change id.
                await _reportService.WaitForReportAsync("Activity", t.PublishKey, t.GetLastChangeId()?.Sequence, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }                

        var activities = await _activityReportDatabase.GetProductivityActivitiesAsync(new GetProductivityActivitiesQuery(timelines.Select(t => t.TimelineKey).ToHashSet(), fromTime, toTime), cancellationToken)
                                .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        // The ids are deduplicated, but ToDictionaryAsync still throws if the database returns two
        // groups with the same CommonGroupId.
        var commonGroupByCommonId = await _activityReportDatabase.GetProductivityCommonGroupsAsync(activities.Select(a => a.CommonGroupId).ToHashSet(), cancellationToken)
            .ToDictionaryAsync(g => g.CommonGroupId, cancellationToken: cancellationToken).ConfigureAwait(false);

        return new ProductivityActivities(activities, commonGroupByCommonId);
    }

    /// <summary>
    /// Returns only the assignment groups whose assignment value the provider maps to a group. If
    /// the provider has no group for a value, that assignment group is left out, and activities in
    /// it are later dropped.
    /// </summary>
    private async Task<IReadOnlyDictionary<AssignmentGroup, TGroup>> GetGroupsAsync<TGroup>(IReadOnlyDictionary<AssignmentGroup, AssignmentValue> assignments, IProductivityAndCategoriesActivityReaderGroupProvider<TGroup> groupProvider, CancellationToken cancellationToken)
        where TGroup : IProductivityAndCategoriesGroup
    {
        var groups = await groupProvider.GetGroupsAsync(assignments.Values, cancellationToken).ConfigureAwait(false);

        return assignments
            .Select(kv => (AssignmentGroup: kv.Key, ActivityGroup: groups.GetValueOrDefault(kv.Value)))
            .Where(x => x.ActivityGroup != null)
            .ToDictionary(x => x.AssignmentGroup, x => x.ActivityGroup!);
    }

    /// <summary>
    /// Pairs the raw activities with a lookup from common-group id to common group, which the
    /// caller uses for filtering and mapping.
    /// </summary>
    private record ProductivityActivities(IReadOnlyList<ProductivityReportActivity> Activities, IReadOnlyDictionary<int, ProductivityReportCommonGroup> CommonGroupByCommonId);
}
