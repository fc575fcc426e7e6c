/*
 * Builds the list resource by converting each timeline through the per-timeline factory. The
 * caller's lookup functions supply each timeline's owner, update state and access flags, and its
 * environment comes from a dictionary keyed by environment id.
 */
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    /// <summary>
    /// List of timelines.
    /// </summary>
    public class V3TimelinesResource
    {
        /// <summary>
        /// List of timelines.
        /// </summary>
        public V3TimelineResource[] Timelines { get; set; }

        public static V3TimelinesResource Create(IUris uris, IUserAccessor userAccessor, Timeline[] timelines, TimelineEnvironment[] timelineEnvironments, Func<TimelineProperty, V3TimelinePropertyResource> createTimelinePropertyResource, Func<int, ServerUser> getUser, Func<string, bool> isUpdating, Func<string, bool> isServerTagTimeline, Func<string, bool> hasEditContentAccess)
        {
            // ToDictionary throws if two environments share an id. A timeline whose environment is
            // missing gets null from GetValueOrDefault below.
            var timelineEnvironmentByEnvironmentId = timelineEnvironments.ToDictionary(t => t.Environment.EnvironmentId);

            // A null timelines array yields an empty list rather than null. No changes are passed,
            // so each entry's Changes stays null.
            return new V3TimelinesResource
            {
                Timelines = timelines?.Select(t => V3TimelineResource.Create(uris, userAccessor, getUser(t.OwnerId), t, timelineEnvironmentByEnvironmentId.GetValueOrDefault(t.EnvironmentId), TimelineUpdateState.Get(isUpdating(t.TimelineKey)), createTimelinePropertyResource, null, isServerTagTimeline(t.TimelineKey), hasEditContentAccess(t.TimelineKey))).ToArray() ?? new V3TimelineResource[] { }
            };
        }
    }
}
