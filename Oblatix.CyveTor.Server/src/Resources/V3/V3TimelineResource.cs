using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.DeviceConnection;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    /// <summary>
    /// Timeline resource.
    /// </summary>
    public class V3TimelineResource
    {
        /// <summary>
        /// Timeline identifier.
        /// </summary>
        public string TimelineKey { get; set; }

        /// <summary>
        /// Publishq key.
        /// </summary>
        public string PublishKey { get; set; }

        /// <summary>
        /// Timeline name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Timeline's owner.
        /// </summary>
        public V3UserResource Owner { get; set; }

        /// <summary>
        /// Timeline's schema.
        /// </summary>
        public V3TimelineSchemaResource Schema { get; set; }

        /// <summary>
        /// Home <see cref="SystemEnvironment"/> where the activities originally takes place (usually device name).
        /// </summary>
        public V3SystemEnvironment HomeEnvironment { get; set; }

        /// <summary>
        /// Timeline's device display name. Can be <see cref="null"/> if timeline has no connected device.
        /// </summary>
        public string? DeviceDisplayName { get; set; }

        /// <summary>
        /// Information about last change to the timeline.
        /// </summary>
        public V3TimelineUpdateResource LastUpdate { get; set; }

        /// <summary>
        /// Current timeline's device connection state from server's perspective.
        /// </summary>
        public string? ConnectionState { get; set; }

        /// <summary>
        /// UTC time indicating the time of last activity addition on the device.
        /// </summary>
        public DateTimeOffset? DeviceLastChangeAddedUtcTime { get; set; }

        /// <summary>
        /// Last change identifier.
        /// </summary>
        public string LastChangeId { get; set; }

        /// <summary>
        /// Last garbage collected change identifier.
        /// </summary>
        public string? LastGarbageCollectedChangeId { get; set; }

        /// <summary>
        /// Gets or sets the update protocol.
        /// </summary>
        public string? UpdateProtocol { get; set; }

        /// <summary>
        /// Update state.
        /// </summary>
        public string UpdateState { get; set; }

        /// <summary>
        /// This timestamp is updated every time client caches are cleared.
        /// Clients have to clear all their caches when the timestamp doesn't match their local cached timestamp.
        /// </summary>
        public string Timestamp { get; set; }

        /// <summary>
        /// A value indicating whether the content hash cooldown has elapsed and another consumer needs to republish the timeline export.
        /// </summary>
        public bool? Republish { get; set; }

        /// <summary>
        /// List of changes.
        /// </summary>
        public V3ChangeResource[] Changes { get; set; }

        /// <summary>
        /// Links pointing to timeline's related resources and actions.
        /// </summary>
        public V3Link[] Links { get; set; }

        /// <summary>
        /// List of currently defined timeline properties.
        /// </summary>
        public V3TimelinePropertyResource[] Properties { get; set; }

        /// <summary>
        /// List of timeline entities of type <see cref="EntityTypes.TagEntityType"/>.
        /// </summary>
        public V3EntityResource[] Entities { get; set; }

        /// <summary>
        /// Returns timeline resource for specified timeline data and its owner.
        /// </summary>
        public static V3TimelineResource? Create(IUris uris, IUserAccessor userAccessor, ServerUser? owner, Timeline? timeline, TimelineEnvironment timelineEnvironment, string updateState, Func<TimelineProperty, V3TimelinePropertyResource> propertyResourceCreator, Change[]? changes = null, bool isServerTagTimeline = false, bool hasAccessToTimeline = false)
        {
            // Returns null only when the timeline is missing; a missing owner still reaches
            // PartialCreate and CreateLinks, which read owner.UserId.
            if (timeline == null)
            {
                return null;
            }

            // Fills the fields shared by both Create overloads; links and changes are added
            // afterwards because they differ per overload.
            var result = PartialCreate(owner, timeline, timelineEnvironment, updateState, propertyResourceCreator);

            // Links are materialized here so the lazy iterator in CreateLinks runs once, with the
            // access checks taken at this moment.
            result.Links = CreateLinks(uris, userAccessor.User.UserId, owner.UserId, timeline.TimelineKey, isServerTagTimeline, hasAccessToTimeline, timeline.PublicChangeLog != null, timeline.CanGetActivitiesFromTimelineWithViewAccess(userAccessor)).ToArray();
            // A null changes array leaves Changes null rather than empty, so clients can tell "not
            // requested" from "no changes".
            result.Changes = changes?.Select(V3ChangeResource.Create).ToArray();

            return result;
        }


        /// <summary>
        /// Returns simplified timeline resource based upon the specified data and its owner.
        /// </summary>
        public static V3TimelineResource? Create(IUris uris, IUserAccessor userAccessor, ServerUser? owner, Timeline? timeline, TimelineEnvironment timelineEnvironment, string updateState, Func<TimelineProperty, V3TimelinePropertyResource> createTimelinePropertyResource, V3EntityResource[]? entityResources, DateTime? fromTime, DateTime? toTime, RandomSequence? reportSubscriptionPosition, bool isServerTagTimeline, bool hasEditContentAccess)
        {
            // Same null rule as the full overload: a missing timeline gives no resource.
            if (timeline == null)
            {
                return null;
            }

            var result = PartialCreate(owner, timeline, timelineEnvironment, updateState, createTimelinePropertyResource);

            // Copied into a list because this overload may append an extra link after the common
            // ones.
            var links = new List<V3Link>(CreateLinks(uris, userAccessor.User.UserId, owner.UserId, timeline.TimelineKey, isServerTagTimeline, hasEditContentAccess, timeline.PublicChangeLog != null, timeline.CanGetActivitiesFromTimelineWithViewAccess(userAccessor)));
            // The updated-activities link needs the whole window and a change id; if any of the
            // three is missing the link is left out entirely.
            if (fromTime != null && toTime != null && reportSubscriptionPosition != null)
            {
                links.Add(V3Link.Create("cyvetor/updatedactivities", uris.TimelineUpdatedActivities(timeline.TimelineKey, fromTime.Value, toTime.Value, reportSubscriptionPosition)));
            }

            result.Links = links.ToArray();
            // Entities are passed through unchanged and may be null.
            result.Entities = entityResources;

            return result;
        }

        /// <summary>
        /// Builds the parts common to both Create overloads; Links, Changes and Entities are left
        /// for the caller.
        /// </summary>
        public static V3TimelineResource PartialCreate(ServerUser owner, Timeline timeline, TimelineEnvironment timelineEnvironment, string updateState, Func<TimelineProperty, V3TimelinePropertyResource> createTimelinePropertyResource)
        {
            var result = new V3TimelineResource
            {
                TimelineKey = timeline.TimelineKey,
                PublishKey = timeline.PublishKey,
                Name = timeline.Name,
                Owner = V3UserResource.Create(owner),
                Schema = V3TimelineSchemaResource.Create(timeline.Schema.Type),
            };
            // timelineEnvironment may be null, so only the environment id from the timeline is
            // then known.
            result.HomeEnvironment = V3SystemEnvironment.Create(timeline.EnvironmentId, timelineEnvironment?.Environment);
            result.DeviceDisplayName = timeline.GetDeviceDisplayName(timelineEnvironment);
            result.LastUpdate = V3TimelineUpdateResource.Create(timeline.LastUpdate);
            result.ConnectionState = timeline.GetConnectionState();
            var deviceLastChangeAddedUtcTime = timeline.GetDeviceLastChangeAddedUtcTime();
            // Wraps the device time in a DateTimeOffset only when present, keeping null as null.
            result.DeviceLastChangeAddedUtcTime = deviceLastChangeAddedUtcTime != null ? new DateTimeOffset(deviceLastChangeAddedUtcTime.Value) : (DateTimeOffset?)null;
            result.LastChangeId = timeline.GetLastChangeId()?.Format();
            // Both the public change log and its garbage-collected id may be missing; either gives
            // null.
            result.LastGarbageCollectedChangeId = timeline.PublicChangeLog?.LastGarbageCollectedChangeId?.Format();
            result.UpdateProtocol = TimelineUpdateProtocolParser.Format(timeline.UpdateProtocol);
            result.UpdateState = updateState;
            result.Timestamp = timeline.Timestamp.Format();
            // Properties become null when the timeline has none; otherwise only public properties
            // are exposed, so the array can be empty.
            result.Properties = timeline.Properties.Any() ? timeline.Properties.Values.Where(p => p.IsPublic).Select(createTimelinePropertyResource).ToArray() : null;
            return result;
        }

        /// <summary>
        /// Lazy sequence; each link is yielded only when its permission or data condition holds,
        /// and "self" is always first.
        /// </summary>
        private static IEnumerable<V3Link> CreateLinks(IUris uris, int userId, int ownerId, string timelineKey, bool isServerTagTimeline, bool hasEditContentAccess, bool publicChangeLogExists, bool canGetActivities)
        {
            yield return V3Link.Create("self", uris.Timeline(timelineKey));

            if (publicChangeLogExists)
            {
                // Reading changes requires a public change log to exist.
                yield return V3Link.Create("cyvetor/getchanges", uris.TimelineChanges(timelineKey));
            }

            if (canGetActivities)
            {
                yield return V3Link.Create("cyvetor/activities", uris.TimelineActivities(timelineKey));
            }

            // Only the owner gets write links; adding changes additionally needs a public change
            // log.
            if (userId == ownerId)
            {
                if (publicChangeLogExists)
                {
                    // Uses the same URI as getchanges; the relation name, not the address, tells
                    // reading from adding.
                    yield return V3Link.Create("cyvetor/addchanges", uris.TimelineChanges(timelineKey));
                }

                yield return V3Link.Create("cyvetor/editproperties", uris.TimelineProperties(timelineKey));
            }

            // Editing activities requires all three: a server tag timeline, edit-content access,
            // and a public change log.
            if (isServerTagTimeline && hasEditContentAccess && publicChangeLogExists)
            {
                yield return V3Link.Create("cyvetor/editactivities", uris.TimelineActivities(timelineKey));
            }
        }
    }
}
