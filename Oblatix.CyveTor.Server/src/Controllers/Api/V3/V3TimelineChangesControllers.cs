/*
 * Serves the change log of one timeline over the version-3 API. GET returns the public changes
 * after a given change ID, capped at 1000, inside a full timeline resource. POST appends a batch
 * of client changes: it first takes a per-timeline update lock, then reloads the timeline for
 * write access and answers 409 when the timeline is disconnected, its last change ID is not the
 * one the client expected, or the schema or expected environment does not match; a caller who is
 * not the owner gets a SecurityException. Both actions finish the same way, checking server-tag
 * status and edit-content access before building the response with V3TimelineResource.Create.
 */
using System.Data;
using System.Security;
using System.Security.Principal;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.DeviceConnection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using SystemTask = System.Threading.Tasks.Task;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// Every action requires an authenticated user, and the timelineKey route segment is bound to each
/// action's timelineKey parameter.
/// </summary>
[Route("api/timelines/{timelineKey}/changes")]
[Authorize]
public class V3TimelineChangesControllers : Controller
{
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly ITimelineService _timelineService;
    private readonly TimelineLockService _timelineLockService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ServerTagTimelineService _serverTagTimelineService;

    public V3TimelineChangesControllers(
        TimelineHandlerHelper timelineHandlerHelper,
        ITimelineService timelineService,
        TimelineLockService timelineLockService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IUris uris,
        IUserAccessor userAccessor,
        GlobalAppSettings globalAppSettings,
        TimelineServiceHelper timelineServiceHelper,
        ServerTagTimelineService serverTagTimelineService)
    {
        _timelineHandlerHelper = timelineHandlerHelper;
        _timelineService = timelineService;
        _timelineLockService = timelineLockService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _uris = uris;
        _userAccessor = userAccessor;
        _globalAppSettings = globalAppSettings;
        _timelineServiceHelper = timelineServiceHelper;
        _serverTagTimelineService = serverTagTimelineService;
    }

    [HttpGet]
    [ApiVersion(3)]
    public async Task<IActionResult> Get(
        string timelineKey,
        string afterChangeId,
        int? maxChangeCount,
        CancellationToken cancellationToken)
    {
        TimelineChanges changes;
        try
        {
            // The requested count is capped at 1000, and a missing count means 1000: null gives
            // 1000, 5000 gives 1000, 50 gives 50. A value of zero or below is passed on unchanged.
            changes = await _timelineService.GetNewPublicChangesAsync(
                timelineKey,
                RandomSequence.Parse(afterChangeId),
                Math.Min(1000, maxChangeCount ?? 1000),
                cancellationToken);
        }
        catch (DBConcurrencyException e)
        {
            // A concurrency conflict while reading the changes becomes a 409 whose body is the
            // exception message.
            return StatusCode(409, e.Message);
        }
        catch (TimelineNotFoundException)
        {
            // Only a missing timeline is turned into a not-found error; any other exception
            // propagates unchanged.
            throw new NotFoundException("Timeline does not exist.");
        }

        // The timeline is looked up again, this time from the object returned with the changes and
        // with Read access. This lookup supplies the owner, environment and updating flag used in
        // the response.
        var result = await _timelineHandlerHelper.GetTimelineAsync(
            changes.Timeline,
            TimelineAccessType.Read,
            IncludeTimelineSourceType.WithPublicChangeLog,
            cancellationToken: cancellationToken);
        
        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(result.Timeline);

        // This checks EditContent access, which is separate from the Read access used to load the
        // timeline. The result is only reported in the resource and does not decide whether the
        // request succeeds.
        var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
            result.Timeline, result.TimelineEnvironment, TimelineAccessType.EditContent, cancellationToken);
        // Only GET passes the change list into the resource; POST builds the same resource without
        // it.
        return new ObjectResult(V3TimelineResource.Create(
            _uris,
            _userAccessor,
            result.Owner,
            result.Timeline,
            result.TimelineEnvironment,
            TimelineUpdateState.Get(result.IsUpdating),
            V3TimelinePropertyResource.CreateDefault,
            changes.Changes,
            isServerTagTimeline,
            hasAccess));
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post(
        string timelineKey,
        [FromBody] V3ChangesPostRequestResource changes)
    {
        IDisposable timelineLock;
        try
        {
            // The lock is acquired before the try block, so the finally block only ever disposes a
            // lock that was actually obtained. It waits up to 3 seconds; a timeout is logged and
            // reported as 409 instead of waiting longer.
            timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(
                timelineKey, TimeSpan.FromSeconds(3), cancellationToken: CancellationToken.None);
        }
        catch (TimeoutException)
        {
            ApplicationLog.WriteError($"Timeline update lock timeout for timeline '{timelineKey}'.");
            return StatusCode(409, "Changes for timeline are already being processed.");
        }

        try
        {
            var getTimelineResult = await _timelineHandlerHelper.GetTimelineAsync(
                timelineKey,
                TimelineAccessType.Write,
                IncludeTimelineSourceType.WithPublicChangeLog,
                cancellationToken: CancellationToken.None);

            // A disconnected timeline does not accept changes; this is logged and answered with
            // 409.
            if (getTimelineResult.Timeline.GetConnectionState() == TimelineConnectionStates.Disconnected)
            {
                ApplicationLog.WriteInfo($"Cannot add changes to disconnected timeline '{timelineKey}'.");
                return StatusCode(409, "Timeline is disconnected.");
            }

            // This is an optimistic concurrency check. The static Equals tolerates a null last
            // change ID. For example, if the client expects X but another post has already
            // appended Y, the IDs differ and the request gets a 409 without changing anything.
            if (!Equals(getTimelineResult.Timeline.GetLastChangeId(),
                RandomSequence.Parse(changes.ExpectedLastChangeId)))
            {
                ApplicationLog.WriteInfo($"Invalid expected last change ID for timeline '{timelineKey}'. " +
                                         $"Expected '{changes.ExpectedLastChangeId}', but was " +
                                         $"'{getTimelineResult.Timeline.GetLastChangeId()?.Format()}'.");
                return StatusCode(409, "Invalid expected last change ID.");
            }

            // Ownership is checked only after the concurrency checks. A failure here throws a
            // SecurityException instead of returning 409.
            if (getTimelineResult.Timeline.OwnerId != _userAccessor.User.UserId)
                throw new SecurityException("User is not timeline owner.");

            // A request without a schema yields a null type, so it passes only if the timeline's
            // schema type also compares equal to null.
            if (!Equals(changes.Schema?.CreateSchema()?.Type, getTimelineResult.Timeline.Schema.Type))
                return StatusCode(409, "Unsupported schema.");

            // The expected environment is optional: when it is null or empty, this check is
            // skipped.
            if (!string.IsNullOrEmpty(changes.ExpectedEnvironmentId) &&
                changes.ExpectedEnvironmentId != getTimelineResult.Timeline.EnvironmentId)
                return StatusCode(409, "Invalid expected environment ID.");

            var clientEnvironment = HttpContext.GetClientEnvironment();
            // This is true when the client's environment is the timeline's environment, or when
            // the configured environment ID differs from the timeline's. Example: client A,
            // timeline B, settings B gives false; client B gives true; client A, timeline B,
            // settings C gives true.
            var forceUpdateOtherEnvironment =
                clientEnvironment.EnvironmentId == getTimelineResult.Timeline.EnvironmentId ||
                _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId() !=
                getTimelineResult.Timeline.EnvironmentId;

            // The changes are materialized into an array before the call. With
            // CancellationToken.None, aborting the HTTP request does not cancel the update while
            // the lock is held.
            var timeline = await _timelineService.AddChangesAsync(
                getTimelineResult.Timeline,
                changes: changes.Changes.Select(c => c.CreateChange()).ToArray(),
                clientEnvironment: clientEnvironment,
                forceOtherEnvironment: forceUpdateOtherEnvironment,
                cancellationToken: CancellationToken.None);

            TimelineEnvironment? newTimelineEnvironment;
            // If the client environment equals the one already loaded, that environment is reused.
            // Otherwise it is fetched by the EnvironmentId of the timeline returned from
            // AddChangesAsync.
            if (TimelineEnvironmentDatabase.EnvironmentsEqual(getTimelineResult.TimelineEnvironment?.Environment, clientEnvironment))
                newTimelineEnvironment = getTimelineResult.TimelineEnvironment;
            else
                newTimelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(
                    timeline.EnvironmentId, CancellationToken.None);
            
            var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

            var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
                timeline, newTimelineEnvironment, TimelineAccessType.EditContent, CancellationToken.None);
            
            // The response always reports the timeline as not updating and carries no change list.
            return new ObjectResult(
                V3TimelineResource.Create(
                    _uris,
                    _userAccessor,
                    getTimelineResult.Owner,
                    timeline,
                    newTimelineEnvironment,
                    TimelineUpdateState.Get(isUpdating: false),
                    V3TimelinePropertyResource.CreateDefault,
                    isServerTagTimeline: isServerTagTimeline,
                    hasAccessToTimeline: hasAccess));
        }
        finally
        {
            // The lock is released here on every path after it is acquired, including the 409
            // returns and any exception.
            timelineLock.Dispose();
        }
    }
}
