/*
 * Streams per-user, per-hour time totals for application and document activity, each tagged with
 * an activity type that the caller derives from the user's effective productivity assignment.
 * GetAsync gathers timelines, their owners and the assignments, then turns assignment groups into
 * database common group ids through GetAssignmentGroupByCommonGroupIdAsync, which serves repeated
 * groups from a cache. The hour totals are read once per group type and filtered by the query's
 * days and hours before being yielded. EnableCache empties that cache, so later reads fetch the
 * ids from the database again.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public class UserHourGroupTimeReader(
    ITimelineService timelineService,
    IUserDatabase userDatabase,
    IActivityReportDatabase activityReportDatabase,
    CommonReportingQueries commonReportingQueries,
    GlobalAppSettings appSettings,
    ProductivityAssignmentsReader productivityAssignmentsReader) : ICacheThings
{
    /// <summary>
    /// Maps an assignment group to its common group id in the activity report database; it is
    /// bounded at one million entries with a ten-minute span and is shared by every GetAsync call
    /// on this instance.
    /// </summary>
    private readonly LruCache<AssignmentGroup, int> _commonIdByAssignmentGroupCache = new(maxCacheSize: 1_000_000, TimeSpan.FromMinutes(10));

    /// <summary>
    /// getActivityType turns an assignment value into the caller's activity type, or null to drop
    /// that group's rows.
    /// </summary>
    public async IAsyncEnumerable<UserHourGroupTime<TActivityType>> GetAsync<TActivityType>(UserHourGroupTimeQuery query,
        Func<AssignmentValue, TActivityType?> getActivityType,
        TActivityType ignoreActivityType,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
        where TActivityType : struct
    {
        using var task = Profiler.Task();
        // One snapshot keeps the day start shift identical for the hour query ranges and for the
        // dates given to each yielded row.
        var appSettingsSnapshot = appSettings.GetSnapshot();
        var dayStartShift = appSettingsSnapshot.GetDayStartShift();
        var hourQueriesByDbTable = commonReportingQueries.GetHourQueryByTable(query.From.ToDate(), query.To.ToDate(), includeDaylight: true, dayStartShift: dayStartShift);
        // A null TimelineFilter keeps every timeline.
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(a => query.TimelineFilter?.Invoke(a) ?? true).ToArray();
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(timelines.Select(static a => a.OwnerId).Distinct().ToArray()), cancellationToken).ConfigureAwait(false);
        var userIds = users.Select(static a => a.UserId).ToHashSet();
        var productivityAssignments = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        // An assignment whose type is null passes this filter, because a null nullable never
        // equals ignoreActivityType, and its rows are dropped later by the null activity type
        // check.
        var excludingBrowsersAssignments = productivityAssignments.AllExcludingBrowsers
            .Where(a => !getActivityType(a.Value).Equals(ignoreActivityType));
        var effectiveAssignments = AssignmentResolver.GetEffectiveAssignmentsByUserId(users, excludingBrowsersAssignments);
        var assignmentGroupByCommonGroupId = await GetAssignmentGroupByCommonGroupIdAsync(effectiveAssignments.SelectMany(static a => a.Value.Keys).Distinct(), cancellationToken).ConfigureAwait(false);
        // Only the application and document schema types are reported, and only for owners the
        // user database returned. Each group maps a timeline's publish key to its owner's user id;
        // a publish key repeated within one group type makes ToDictionary throw.
        var timelinesByGroupType = timelines.Where(a => userIds.Contains(a.OwnerId)).GroupBy(static a =>
                a.Schema.Type.Name switch
                {
                    "CyveTor/Applications" => (ReportGroupType?)ReportGroupType.Application,
                    "CyveTor/Documents" => ReportGroupType.Document,
                    _ => null,
                })
            .Where(static a => a.Key.HasValue)
            .ToDictionary(static a => a.Key.MustNotBeNull("g.Key"), static a => (IReadOnlyDictionary<string, int>)a.ToDictionary(static c => c.PublishKey, static d => d.OwnerId));
        // Common group ids are grouped by report group type so that one database stream is read
        // per type.
        var assignmentGroupIdsByGroupType = assignmentGroupByCommonGroupId.GroupBy(static a => a.Value.GroupType.ToReportGroupType()).Select(static a => (a.Key, a.Select(static c => c.Key).ToArray()));
        foreach (var (groupType, commonGroupIds) in assignmentGroupIdsByGroupType)
        {
            // A group type with no matching timelines yields nothing.
            if (!timelinesByGroupType.TryGetValue(groupType, out var publishKeys))
            {
                continue;
            }

            var roupHours =
                activityReportDatabase.GetTotalSecondsByCommonGroupAndTimelineHourAsync(publishKeys.Keys.ToArray(), commonGroupIds, groupType, hourQueriesByDbTable, cancellationToken).ConfigureAwait(false);
            await foreach (var hour in roupHours)
            {
                // The day-of-week filter and the yielded date both use the shifted date, so they
                // follow the configured day start rather than the raw calendar day.
                var date = hour.Hour.ShiftedStartDate(dayStartShift);
                if (query.DaysOfWeek != null && !query.DaysOfWeek.Contains(date.DayOfWeek))
                {
                    continue;
                }

                var time = hour.Hour;
                if (query.HoursOfDay != null && !query.HoursOfDay.ContainsStartHour(time.Time))
                {
                    continue;
                }

                // Every publish key sent to the database came from this map, so the lookup matches
                // the rows it returns.
                var userId = publishKeys[hour.TimelinePublishKey];
                if (!assignmentGroupByCommonGroupId.TryGetValue(hour.CommonGroupId, out var assignmentGroup))
                {
                    continue;
                }

                // The user's effective assignment for the group is read by indexer, so it must
                // exist for every user and group pair that reaches here.
                var activityType = getActivityType(effectiveAssignments[userId][assignmentGroup]);
                if (activityType == null)
                {
                    continue;
                }

                // The cast truncates to whole seconds; for example, 3599.9 becomes 3599.
                yield return new(userId, date, time.Time, activityType.Value, new TimeSpanSeconds((long)hour.TotalSeconds));
            }
        }
    }

    private async Task<Dictionary<int, AssignmentGroup>> GetAssignmentGroupByCommonGroupIdAsync(IEnumerable<AssignmentGroup> assignmentGroupKeys, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task();
        var notCachedAssignmentGroupKeyByCommonKey = new Dictionary<ActivityReportCommonKey, AssignmentGroup>();
        var assignmentGroupByCommonGroupId = new Dictionary<int, AssignmentGroup>();
        foreach (var assignmentGroupKey in assignmentGroupKeys)
        {
            // A cached id is used as is, with no database round trip.
            if (_commonIdByAssignmentGroupCache.TryGetValue(assignmentGroupKey, out var cachedId))
            {
                assignmentGroupByCommonGroupId.Add(cachedId, assignmentGroupKey);
                continue;
            }

            // A group missing from the cache is keyed by its report group type as a byte plus a
            // hash of its group key, the form the database lookup expects.
            notCachedAssignmentGroupKeyByCommonKey.Add(new((byte)assignmentGroupKey.GroupType.ToReportGroupType(), assignmentGroupKey.GroupKey.CreateKeyHash()), assignmentGroupKey);
        }

        Profiler.Info("notCachedAssignmentGroupKeyByCommonKey.Count", notCachedAssignmentGroupKeyByCommonKey.Count.ToString());
        // Groups for which the database returns no id are left out of the result and are not
        // cached, so they are queried again on each call.
        var commonIdByCommonKey = await activityReportDatabase.GetCommonGroupIdsAsync(notCachedAssignmentGroupKeyByCommonKey.Keys, cancellationToken).ConfigureAwait(false);
        foreach ((var commonKey, var commonId) in commonIdByCommonKey)
        {
            var assignmentGroupKey = notCachedAssignmentGroupKeyByCommonKey[commonKey];
            assignmentGroupByCommonGroupId.Add(commonId, assignmentGroupKey);
            _commonIdByAssignmentGroupCache.Add(assignmentGroupKey, commonId);
        }

        return assignmentGroupByCommonGroupId;
    }

    public void EnableCache(bool enabled)
    {
        // Clearing sends the next lookup of every assignment group back to the database.
        _commonIdByAssignmentGroupCache.Clear();
    }
}
