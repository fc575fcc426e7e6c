/*
 * Builds a list resource with one TimelineResource per timeline, inside a profiler scope. For each
 * timeline it resolves the owner through getUser, the environment by id from the given
 * environments, the updating flag through isUpdating and the legacy id through an awaited call,
 * with results kept in input order.
 */
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Resources
{
    public class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }

        public static async Task<TimelinesResource> CreateAsync(IUris uris, int userId, Timeline[] timelines,
            TimelineEnvironment[] timelineEnvironments, Func<int, ServerUser> getUser, Func<string, bool> isUpdating, 
            Func<string, CancellationToken, Task<string>> getLegacyTimelineIdAsync, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("TimelinesResource.Create");
            // ToDictionary throws on a null array or on two environments with the same
            // EnvironmentId, so callers must pass distinct environments.
            var timelineEnvironmentByDatabaseId = timelineEnvironments.ToDictionary(t => t.Environment.EnvironmentId);
            var timelineList = new List<TimelineResource>();
            
            // A null timelines array yields an empty Timelines array rather than null.
            if (timelines != null)
            {
                foreach (var timeline in timelines)
                {
                    // Legacy ids are awaited one timeline at a time. A timeline with no
                    // EnvironmentId, or an id missing from the dictionary, gets a null
                    // environment.
                    timelineList.Add(TimelineResource.Create(
                        uris,
                        userId,
                        getUser(timeline.OwnerId), 
                        timeline,
                        timeline.EnvironmentId == null ? null : timelineEnvironmentByDatabaseId.GetValueOrDefault(timeline.EnvironmentId),
                        isUpdating(timeline.TimelineKey),
                        await getLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)));
                }
            }

            return new TimelinesResource
            {
                Timelines = timelineList.ToArray(),
            };
        }
    }
}
