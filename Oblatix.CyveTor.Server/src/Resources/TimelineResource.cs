/*
 * Builds the API form of a timeline from a Timeline, its owner, its environment and an optional
 * legacy id. The short Create fills identity, type, environment, update state and the basic links.
 * The long Create calls the short one first. It then adds the change-tracking timestamp, converts
 * the activity reader's activities, groups, group lists and folders into resources, and replaces
 * Links with the basic set plus an updated-activities link. CreateLinks chooses links from whether
 * a public change log exists and whether the caller owns the timeline.
 */
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Resources
{
    public class TimelineResource
    {
        public string TimelineId { get; set; }
        public string Name { get; set; }
        public UserResource Owner { get; set; }
        public int? UpdateInterval { get; set; }
        public TimelineTypeResource TimelineType { get; set; }
        public string DeviceDisplayName { get; set; }
        public ExpandoObject ClientEnvironment { get; set; }

        public string TimelineKey { get; set; }

        public UpdateStateResource UpdateState { get; set; }
        public int? ChangeTrackingStartTimestamp { get; set; }
        public int? UpdatedAfterTimestamp { get; set; }

        public ActivityResource[] Activities { get; set; }
        public string[] DeletedActivityIds { get; set; }

        public GroupResource[] Groups { get; set; }
        public string[] DeletedGroupIds { get; set; }

        public GroupListResource[] GroupLists { get; set; }
        public string[] DeletedGroupListIds { get; set; }

        public FolderResource[] Folders { get; set; }
        public string[] DeletedFolderIds { get; set; }

        public Link[] Links { get; set; }

        /// <summary>
        /// A null timeline gives null. Owner is still read for its UserId when links are built, so
        /// it has to be non-null here, even though UserResource.Create tolerates null.
        /// </summary>
        public static TimelineResource Create(IUris uris, int userId, ServerUser owner, Timeline timeline,
            TimelineEnvironment timelineEnvironment, bool isUpdating, string legacyTimelineId)
        {
            if (timeline == null)
            {
                return null;
            }

            // TimelineId prefers the legacy id and falls back to the key: with legacyTimelineId
            // "abc" and key "k1", TimelineId is "abc" while TimelineKey stays "k1". UpdateInterval
            // is always null and ChangeTrackingStartTimestamp always 1 on this path.
            return new TimelineResource()
            {
                TimelineId = legacyTimelineId ?? timeline.TimelineKey,
                TimelineKey = timeline.TimelineKey,
                Name = timeline.Name,
                Owner = UserResource.Create(owner),
                UpdateInterval = null,
                TimelineType = TimelineTypeResource.Create(timeline),
                DeviceDisplayName = timelineEnvironment?.DeviceDisplayName,
                ClientEnvironment = CreatePublicClientEnvironment(timeline.EnvironmentId, timelineEnvironment),
                UpdateState = UpdateStateResource.Create(timeline, isUpdating, legacyTimelineId),
                ChangeTrackingStartTimestamp = 1,
                Links = CreateLinks(uris, userId, owner.UserId, timeline.TimelineKey, timeline.PublicChangeLog != null).ToArray(),
            };
        }

        /// <summary>
        /// Links are yielded lazily in a fixed order. Self always comes first, activities only when
        /// a public change log exists, and activityupdates only when, in addition, userId equals
        /// ownerId. With a change log an owner gets three links and anyone else two; without one,
        /// everyone gets only self.
        /// </summary>
        public static IEnumerable<Link> CreateLinks(IUris uris, int userId, int ownerId, string timelineKey, bool publicChangeLogExists)
        {
            yield return Link.Create("self", uris.Timeline(timelineKey));

            if (publicChangeLogExists)
            {
                yield return Link.Create("cyvetor/activities", uris.TimelineActivities(timelineKey));

                if (userId == ownerId)
                {
                    yield return Link.Create("cyvetor/activityupdates", uris.TimelineActivityUpdates(timelineKey));
                }
            }
        }

        /// <summary>
        /// Delegates to the short Create, so a null timeline still returns null. The reader's
        /// collections are enumerated as key/value pairs and only the values are converted.
        /// </summary>
        public static TimelineResource Create(IUris uris, int userId, ServerUser owner, Timeline timeline,
            TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, int? updatedAfterTimestamp, RandomSequence currentChangeId,
            bool isUpdating, string legacyTimelineId,
            ActivityReaderResult activityReaderResult)
        {
            var resource = Create(uris, userId, owner, timeline, timelineEnvironment, isUpdating, legacyTimelineId);

            if (resource == null)
            {
                return null;
            }

            // This is the only place UpdatedAfterTimestamp is set; the short Create leaves it
            // null.
            resource.UpdatedAfterTimestamp = updatedAfterTimestamp;

            // Every activity receives the full groups and group lists, so ActivityResource.Create
            // can resolve the entities an activity refers to.
            resource.Activities = activityReaderResult.Activities.Select(a =>
                    ActivityResource.Create(timeline.Schema.Type.Name, a.Value, activityReaderResult.Groups, activityReaderResult.GroupLists))
                .ToArray();

            // Groups are given the folders in the same way, so each group can resolve the folder
            // it refers to.
            resource.Groups = activityReaderResult.Groups
                .Select(g => GroupResource.Create(timeline.Schema.Type.Name, g.Value, activityReaderResult.Folders))
                .ToArray();

            resource.GroupLists = activityReaderResult.GroupLists
                .Select(gl => GroupListResource.Create(gl.Value, activityReaderResult.Groups))
                .ToArray();

            resource.Folders = activityReaderResult.Folders
                .Select(f => FolderResource.Create(f.Value))
                .ToArray();

            // This overwrites the links set by the short Create. Union removes duplicates by Link
            // equality and appends the updated-activities link, which carries the time range and
            // currentChangeId.
            resource.Links = CreateLinks(uris, userId, owner.UserId, timeline.TimelineKey, timeline.PublicChangeLog != null)
                .Union([
                    Link.Create("cyvetor/updatedactivities", uris.TimelineUpdatedActivities(timeline.TimelineKey, fromTime, toTime, currentChangeId)),
                ])
                .ToArray();

            return resource;
        }

        /// <summary>
        /// The environment's own id wins over the timeline's stored EnvironmentId. deviceName is
        /// null when no environment is given. As an ExpandoObject the result holds exactly these
        /// two members.
        /// </summary>
        private static ExpandoObject CreatePublicClientEnvironment(string timelineEnvironmentId, TimelineEnvironment timelineEnvironment)
        {
            dynamic e = new ExpandoObject();
            e.databaseId = timelineEnvironment?.Environment?.EnvironmentId ?? timelineEnvironmentId;
            e.deviceName = timelineEnvironment?.DeviceDisplayName;

            return e;
        }
    }
}
