/*
 * Loads and deletes timelines for API handlers while enforcing existence and access rules. Reading
 * by key fetches the timeline, and the timeline overload then checks it, resolves its environment,
 * looks up its owner and reports whether an update lock is held. Deleting requires a public
 * timeline with a change log and write access, and it removes the timeline while holding that
 * timeline's update lock. Both key-based methods log a composed error message for any failure not
 * caused by cancellation, then rethrow it unchanged.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TimelineHandlerHelper(
    ITimelineService timelineService,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    TimelineServiceHelper timelineServiceHelper,
    ErrorHelper errorHelper,
    IUserDatabase userDatabase,
    TimelineLockService timelineLockService)
{
    public async Task<GetTimelineResult> GetTimelineAsync(string timelineKey, TimelineAccessType accessType,
        IncludeTimelineSourceType includeTimelineSourceType,
        CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                .ConfigureAwait(false);
            return await GetTimelineAsync(timeline, accessType, includeTimelineSourceType, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
        {
            var errorMessage =
                await errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken)
                    .ConfigureAwait(false);
            ApplicationLog.WriteError(errorMessage);
            throw;
        }
    }

    public async Task<GetTimelineResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType,
        IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
    {
        var timelineEnvironment = await AssertTimelineAccessAsync(timeline, accessType, includeTimelineSourceType, cancellationToken)
            .ConfigureAwait(false);

        // Single requires exactly one user for the owner id; none or several throw. IsUpdating
        // reflects the lock state only at this moment.
        return new GetTimelineResult(timeline, timelineEnvironment, 
            (await userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).Single(), timelineLockService.IsTimelineLocked(timeline.TimelineKey));
    }

    private async Task<TimelineEnvironment?> AssertTimelineAccessAsync(Timeline timeline, TimelineAccessType accessType,
        IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
    {
        // A timeline excluded by the requested source type is reported as not existing, the same
        // as a missing one.
        if (timeline is null || !includeTimelineSourceType.Includes(timeline))
        {
            throw new NotFoundException("Timeline does not exist.");
        }

        // A timeline without an environment id skips the lookup and gets a null environment, which
        // still feeds the device display name.
        var timelineEnvironment = timeline.EnvironmentId == null
            ? null
            : await timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
                .ConfigureAwait(false);

        var hasAccess = await timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId,
                timeline.GetDeviceDisplayName(timelineEnvironment),
                timeline.EnvironmentId, accessType, cancellationToken)
            .ConfigureAwait(false);
        if (!hasAccess)
        {
            throw new SecurityException("Not allowed.");
        }

        return timelineEnvironment;
    }

    public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                .ConfigureAwait(false);
            // An unknown key does nothing and completes without error.
            if (timeline is not null)
            {
                // Private timelines, and ones without a public change log, are reported as not
                // found rather than refused.
                if (timeline.IsTimelinePrivate() || timeline.PublicChangeLog == null)
                {
                    throw new NotFoundException("Timeline does not exist");
                }

                var timelineEnvironment = timeline.EnvironmentId == null
                    ? null
                    : await timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
                        .ConfigureAwait(false);

                // Deletion demands write access regardless of how the timeline was requested.
                var hasAccess = await timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId,
                        timeline.GetDeviceDisplayName(timelineEnvironment),
                        timeline.EnvironmentId, TimelineAccessType.Write, cancellationToken)
                    .ConfigureAwait(false);
                if (!hasAccess)
                {
                    throw new SecurityException("Not allowed.");
                }

                // The lock waits up to ten seconds and is released when the using block ends, even
                // if the delete throws.
                using (await timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey,
                    TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                {
                    await timelineService.DeleteTimelineAsync(timelineKey, "ApiRequest", null, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
        {
            var errorMessage =
                await errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken)
                    .ConfigureAwait(false);
            ApplicationLog.WriteError(errorMessage);
            throw;
        }
    }
}
