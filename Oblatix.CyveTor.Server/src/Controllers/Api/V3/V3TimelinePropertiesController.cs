/*
 * Applies a batch of property sets and deletes to one timeline over the version-3 API. Post
 * validates the request and builds the whole TimelinePropertyUpdates value before touching
 * storage. It then takes a timeline lock with a 10-second duration, reloads the timeline for write
 * access, and checks the client's timestamp and ownership. Finally it applies the updates to the
 * timeline obtained with the lock and returns the resulting resource, releasing the lock in a
 * finally block.
 */
using System.ComponentModel.DataAnnotations;
using System.Security;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SystemTask = System.Threading.Tasks.Task;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/timelines/{timelineKey}/properties")]
[Authorize]
public class V3TimelinePropertiesController : Controller
{
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly ITimelineService _timelineService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ServerTagTimelineService _serverTagTimelineService;

    public V3TimelinePropertiesController(
        TimelineHandlerHelper timelineHandlerHelper,
        ITimelineService timelineService,
        TimelineLockService timelineLockService,
        IUris uris,
        IUserAccessor userAccessor,
        TimelineServiceHelper timelineServiceHelper,
        ServerTagTimelineService serverTagTimelineService)
    {
        _timelineHandlerHelper = timelineHandlerHelper;
        _timelineService = timelineService;
        _timelineLockService = timelineLockService;
        _uris = uris;
        _userAccessor = userAccessor;
        _timelineServiceHelper = timelineServiceHelper;
        _serverTagTimelineService = serverTagTimelineService;
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<V3TimelineResource> Post(
        string timelineKey,
        [FromBody] V3TimelinePropertiesPostRequestResource propertyUpdatesResource)
    {
        // Both validations run before any lock is taken, so bad input fails without touching the
        // timeline.
        if (string.IsNullOrEmpty(propertyUpdatesResource.Timestamp))
            throw new ValidationException("No timestamp provided.");
        if (!propertyUpdatesResource.Properties.Any())
            throw new ValidationException("No property updates provided.");

        // Set and Delete each return the value that replaces propertyUpdates, so the updates
        // accumulate in request order.
        var propertyUpdates = TimelinePropertyUpdates.Empty;
        foreach (var propertyUpdate in propertyUpdatesResource.Properties)
            switch (propertyUpdate.Action?.ToLowerInvariant())
            {
                // A missing action means the property is set, carrying its value and value hash.
                case null:
                    propertyUpdates = propertyUpdates.Set(
                        propertyUpdate.Name, propertyUpdate.Value, propertyUpdate.ValueHash, true);
                    break;

                // The match is case-insensitive, so "DELETE" and "Delete" also land here. An empty
                // string is not null, so it reaches the default case and throws.
                case "delete":
                    propertyUpdates = propertyUpdates.Delete(propertyUpdate.Name);
                    break;

                default:
                    throw new ValidationException($"Invalid property update action '{propertyUpdate.Action}'");
            }

        // This call sits outside the try block, so if acquiring the lock fails, the exception
        // propagates and nothing needs releasing. The returned object carries the timeline that is
        // later updated.
        var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
            timelineKey, lockDuration: TimeSpan.FromSeconds(10), cancellationToken: CancellationToken.None);

        try
        {
            var getTimelineResult = await _timelineHandlerHelper.GetTimelineAsync(
                timelineKey,
                TimelineAccessType.Write,
                IncludeTimelineSourceType.All,
                cancellationToken: CancellationToken.None);

            // This optimistic concurrency check throws with the InvalidTimestamp code when the
            // client's timestamp is not the timeline's current one, and nothing has been applied
            // by then.
            if (!RandomSequence.Parse(propertyUpdatesResource.Timestamp).Equals(getTimelineResult.Timeline.Timestamp))
                throw new ConcurrencyValidationException("Timeline timestamp different than provided timestamp.",
                    TimelineConcurrencyErrorCodes.InvalidTimestamp);

            if (getTimelineResult.Timeline.OwnerId != _userAccessor.User.UserId)
                throw new SecurityException("User is not timeline owner.");

            // The update is applied to the timeline returned with the lock, while the checks above
            // ran on the one loaded through the handler helper.
            var timeline = await _timelineService.SetPropertyUpdatesAsync(
                timelineLock.Timeline, propertyUpdates, cancellationToken: CancellationToken.None);

            var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

            var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
                timeline, getTimelineResult.TimelineEnvironment, TimelineAccessType.EditContent, CancellationToken.None);
            
            // The owner and environment come from the load made before the update, and the
            // timeline is reported as not updating.
            return V3TimelineResource.Create(
                _uris,
                _userAccessor,
                getTimelineResult.Owner,
                timeline,
                getTimelineResult.TimelineEnvironment,
                TimelineUpdateState.Get(false),
                propertyResourceCreator: V3TimelinePropertyResource.CreateDefault,
                isServerTagTimeline: isServerTagTimeline,
                hasAccessToTimeline: hasAccess);
        }
        finally
        {
            // The lock is disposed on every path after it is acquired, including the validation
            // exceptions thrown inside the try block.
            timelineLock?.Dispose();
        }
    }
}
