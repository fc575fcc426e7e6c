/*
 * Lists the users for a report, leaving out archived users who had no activity in the query's date
 * range. All users are loaded and narrowed to the requested ids. Only archived users are then
 * checked against the activity summaries of their timelines, and those whose first-to-last
 * activity span misses the range are excluded. Users who are not archived are returned without any
 * activity check.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.ExportSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;

public class ActiveUserReader
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly ITimelineService _timelineService;

    public ActiveUserReader(GlobalAppSettings appSettings, IUserDatabase userDatabase, IActivityReportDatabase activityReportDatabase, ITimelineService timelineService)
    {
        _appSettings = appSettings;
        _userDatabase = userDatabase;
        _activityReportDatabase = activityReportDatabase;
        _timelineService = timelineService;
    }

    public async IAsyncEnumerable<ServerUser> GetActiveUsersAsync(ActiveUserQuery query, [System.Runtime.CompilerServices.EnumeratorCancellation]CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(ActiveUserReader) + "." + nameof(GetActiveUsersAsync));

        // When UserIds is null, `null != false` is true, so every user is kept; otherwise only the
        // listed ids pass.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(u => query.UserIds?.Contains(u.UserId) != false).ToArray();
        var inactiveUserIds = await GetInactiveUserIds(users, query, cancellationToken).ConfigureAwait(false);
        foreach (var user in users)
        {
            if (inactiveUserIds.Contains(user.UserId))
            {
                continue;
            }
            yield return user;
        }
    }

    private async Task<IReadOnlySet<int>> GetInactiveUserIds(ServerUser[] users, ActiveUserQuery query, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(ActiveUserReader) + "." + nameof(GetInactiveUserIds));

        var archivedUserIds = users.Where(u => u.ActiveStatus == ServerUserStatus.Archived).Select(u => u.UserId).ToHashSet();
        // With no archived users there is nothing to exclude, so the timeline and activity lookups
        // are skipped.
        if (!archivedUserIds.Any())
        {
            return ReadOnlySet<int>.Empty;
        }

        var appSettingsSnapshot = _appSettings.GetSnapshot();
        var activeTimeSettings = appSettingsSnapshot.GetWorkTimeActiveTime();
        var timelineSchemaFilter = activeTimeSettings.Source.GetTimelineSchemaFilter(false);

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // Only timelines that are owned by archived users, have a schema type counted as active
        // work time and pass the optional query filter are kept. ToDictionary throws if two of
        // them share a publish key.
        var timelineByPublishKey = timelines.Where(t => archivedUserIds.Contains(t.OwnerId) && timelineSchemaFilter(t.Schema.Type.Name) && (query.timelineFilter?.Invoke(t) ?? true)).ToDictionary(t => t.PublishKey);
        var activitySummaries = await _activityReportDatabase.GetTimelineActivitySummaries(timelineByPublishKey.Keys.ToArray(), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        var dayStartShift = appSettingsSnapshot.GetDayStartShift();
        // For each user, the earliest start and the latest end across all their timelines are
        // converted to dates using the day-start shift. The user counts as active when that span
        // overlaps From..To. For example, activity from the 3rd to the 10th overlaps a query for
        // the 10th to the 20th, because 10 >= 10.
        var inactiveUserIds = activitySummaries.GroupBy(t => timelineByPublishKey[t.TimelinePublishKey].OwnerId).Select(g => new
        {
            UserId = g.Key,
            FirstActivityStartDate = g.Min(t => t.FirstActivityStartTime).ShiftedStartDate(dayStartShift),
            LastActivityEndDate = g.Max(t => t.LastActivityEndTime).ShiftedEndDate(dayStartShift),
        }).Where(x => x.LastActivityEndDate >= query.From && x.FirstActivityStartDate <= query.To).Select(x => x.UserId).ToHashSet();

        // Archived users with no matching timelines or summaries never appear in the grouped set,
        // so they are treated as inactive too.
        return archivedUserIds.Except(inactiveUserIds).ToHashSet();
    }
}
