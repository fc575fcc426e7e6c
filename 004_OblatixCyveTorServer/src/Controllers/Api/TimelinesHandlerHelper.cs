/*
 * Loads timelines for API callers, narrows them by key, owner, environment and schema, runs the
 * survivors through the current user's visibility check, and bundles them with every environment
 * and a user lookup. Both public loaders share one private pipeline and differ only in the extra
 * predicate. The predicate is either the caller's source-type inclusion test or, for the website,
 * the user's own timelines plus non-private ones. A separate check decides republishing from
 * ownership and the time since the last update.
 */
using Oblatix.CyveTor.Server.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Collections;
using Oblatix.CyveTor.Shared.Extensions;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TimelinesHandlerHelper(
    ITimelineService timelineService,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    IUserDatabase userDatabase,
    TimelineServiceHelper timelineServiceHelper,
    IUserAccessor userAccessor,
    GlobalAppSettings globalAppSettings)
{
    public async Task<GetTimelinesResult> GetTimelinesAsync(string? timelineKey, bool ownedOnly, string[]? environmentIds, string? schemaName, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
    {
        using (Profiler.Task("TimelinesHandlerHelper.GetTimelines"))
        {
            var result = await GetTimelinesWithFilterAsync(
                timelineKey: timelineKey,
                ownedOnly: ownedOnly,
                environmentIds: environmentIds,
                schemaName: schemaName,
                timelineFilter: includeTimelineSourceType.Includes,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            return result;
        }
    }


    public async Task<GetTimelinesResult> GetTimelinesForWebsiteAsync(string? timelineKey, bool ownedOnly, string[]? environmentIds, string? schemaName, CancellationToken cancellationToken)
    {
        using (Profiler.Task("TimelinesHandlerHelper.GetTimelines"))
        {
            var result = await GetTimelinesWithFilterAsync(
                timelineKey: timelineKey,
                ownedOnly: ownedOnly,
                environmentIds: environmentIds,
                schemaName: schemaName,
                timelineFilter: a => a.OwnerId == userAccessor.User.UserId || a.IsTimelinePrivate() is false,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            return result;
        }
    }


    private async Task<GetTimelinesResult> GetTimelinesWithFilterAsync(string? timelineKey, bool ownedOnly, string[]? environmentIds, string? schemaName, Func<Timeline, bool>? timelineFilter, CancellationToken cancellationToken)
    {
        IEnumerable<Timeline> timelines;
        if (timelineKey is null)
        {
            timelines = await timelineService.GetTimelinesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // A single-key lookup becomes an empty or one-element sequence, so the same filters
            // apply either way.
            timelines = timeline is null ? [] : [timeline];
        }

        // These filters are lazy Where calls; nothing is evaluated until ToArray further down.
        if (timelineFilter is not null)
            timelines = timelines.Where(timelineFilter);

        if (ownedOnly)
            timelines = timelines.Where(a => a.OwnerId == userAccessor.User.UserId);

        // A null or empty environment list applies no environment filter.
        if (environmentIds?.Any() == true)
            timelines = timelines.Where(a => a.EnvironmentId.IsAnyOf(environmentIds));

        // An empty schema name is treated like null, with no schema filter.
        if (!string.IsNullOrEmpty(schemaName))
            timelines = timelines.Where(a => a.Schema.Type.Name == schemaName);

        var environments = await timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var visibleTimelines = await timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(timelines.ToArray(), cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two users share a UserId.
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId, a => a);

        return new GetTimelinesResult(visibleTimelines, environments, users);
    }


    /// <summary>
    /// Only the owner may republish, and a negative configured minimum blocks everyone. With a
    /// 10-minute minimum, a timeline last updated 12 minutes ago returns true, and one updated 5
    /// minutes ago returns false.
    /// </summary>
    public bool CanTimelineBeRepublished(Timeline timeline, int userId)
    {
        if (timeline.OwnerId != userId)
            return false;

        var minRepublishTime = globalAppSettings.GetSnapshot().GetGeneralMinRepublishTime();
        var timeElapsedSinceLastUpdate = DateTime.UtcNow - timeline.LastUpdate.UpdatedUtcTime;

        return minRepublishTime >= TimeSpan.Zero && timeElapsedSinceLastUpdate >= minRepublishTime;
    }
}
