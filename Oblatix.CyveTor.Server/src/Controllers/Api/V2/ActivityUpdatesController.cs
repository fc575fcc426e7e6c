/*
 * Serves the legacy activity-update endpoint of one timeline. GET loads the timeline by its route
 * id, resolves its environment if it has one, checks read access, and returns the timeline's
 * update state together with whether it is currently locked. POST takes an update lock on the
 * timeline key for up to three seconds and verifies that the caller owns the timeline and presents
 * the update key last handed out. It then turns the posted activities into changes, stores them
 * with the new update key, and releases the lock on every path. Both actions log failures through
 * the error helper and rethrow them.
 */
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Legacy;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Security;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;


[Authorize]
[Route("api/timelines/{timelineId}/activityUpdates")]
public class ActivityUpdatesController : Controller
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineLockService _timelineLockService;
    private readonly LegacyTimelineChangeGenerator _changeGenerator;
    private readonly IWebRequest _request;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ErrorHelper _errorHelper;

    public ActivityUpdatesController(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineLockService timelineLockService, LegacyTimelineChangeGenerator changeGenerator, IWebRequest request, TimelineServiceHelper timelineServiceHelper, LegacyTimelineDatabase legacyTimelineDatabase, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, ErrorHelper errorHelper)
    {
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineLockService = timelineLockService;
        _changeGenerator = changeGenerator;
        _request = request;
        _timelineServiceHelper = timelineServiceHelper;
        _legacyTimelineDatabase = legacyTimelineDatabase;
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _errorHelper = errorHelper;
    }


    [HttpGet, ApiVersion(2)]
    public async Task<object> Get(string timelineId, CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);
            // An unknown legacy id ends here with NotFoundException, before any environment or
            // access lookup.
            if (timeline == null)
            {
                throw new NotFoundException($"Timeline does not exist: {timelineId}");
            }
            // A timeline without an environment id skips the lookup, so GetDeviceDisplayName
            // receives null.
            var environment = timeline.EnvironmentId != null
                ? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
                : null;
            // Access is judged from the owner, the device display name and the environment, asking
            // only for read rights.
            var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(environment),
                timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken);
            if (!hasAccess)
            {
                throw new SecurityException("Not allowed.");
            }
            // The lock flag reports whether an update currently holds this timeline's key, and the
            // legacy id is looked up by the publish key.
            return UpdateStateResource.Create(timeline, _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
                await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken));
        }
        catch (Exception e) when (!e.IsCancelledBy(cancellationToken))
        {
            // Cancellation raised by this request's own token is excluded by the filter and so is
            // not logged; every other error is logged with the timeline id and rethrown unchanged.
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineId, cancellationToken));
            throw;
        }
    }

    [HttpPost, ApiVersion(2)]
    public async Task<IActionResult> Post(string timelineId, [FromBody] ActivityUpdatesResource activityUpdates)
    {
        try
        {
            var timelineKey = activityUpdates.TimelineKey;
            IDisposable timelineLock;
            try
            {
                // Acquisition uses CancellationToken.None, so a client disconnect does not abandon
                // it. A timeout can surface either bare or wrapped in an AggregateException, and
                // both cases become 409.
                timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(3), CancellationToken.None);
            }
            catch (AggregateException e) when (e.InnerException is TimeoutException)
            {
                ApplicationLog.WriteError($"Timeline update lock timeout for timeline '{timelineId}'.");
                return StatusCode(409, $"Activities for timeline are already being processed.");
            }
            catch (TimeoutException)
            {
                ApplicationLog.WriteError($"Timeline update lock timeout for timeline '{timelineId}'.");
                return StatusCode(409, "Activities for timeline are already being processed.");
            }

            try
            {
                // The timeline is fetched by the key in the body, not by the route id, which only
                // appears in log messages.
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, CancellationToken.None);

                // Only the owner may post updates; the SecurityException reaches the outer catch,
                // which logs it and rethrows.
                if (timeline.OwnerId != _userAccessor.User.UserId)
                {
                    throw new SecurityException("User is not timeline owner.");
                }

                // The client must send the update key it last received. A mismatch means another
                // update has been stored since, so the request gets 409 and nothing is written.
                if (timeline.DeviceUpdateState.UpdateKey != activityUpdates.CurrentUpdateKey)
                {
                    ApplicationLog.WriteInfo("Invalid activity update key for timeline {0}. Expected '{1}', but was '{2}'.", timelineKey, timeline.DeviceUpdateState.UpdateKey, activityUpdates.CurrentUpdateKey);
                    return StatusCode(409, "Invalid activity update key.");
                }
            
                var changes = await _changeGenerator.CreateChangesAsync(timeline, activityUpdates, CancellationToken.None);
                // The new state pairs the client's NewUpdateKey with its UpdateData, so the next
                // post must present NewUpdateKey as its current key.
                var deviceUpdateState = new DeviceUpdateState(activityUpdates.NewUpdateKey, activityUpdates.UpdateData);

                // An environment is created when none was sent, so the server-side client address
                // can always be recorded, overwriting any address the client supplied.
                activityUpdates.ClientEnvironment ??= new ExpandoObject();
                activityUpdates.ClientEnvironment.deviceAddress = _request.ClientAddress;

                // Changes, source id map, new update state and client environment are stored in
                // one call; the returned timeline feeds the response.
                timeline = await _timelineService.AddLegacyTimelineChangesAsync(timeline, changes.Changes,
                    null, deviceUpdateState,
                    changes.SourceIdMap, SystemEnvironment.CreateFromLegacy(activityUpdates.ClientEnvironment), CancellationToken.None);

                // The timeline is reported as not locked because this request's own lock is
                // released in the finally block.
                return new ObjectResult(UpdateStateResource.Create(timeline, false, await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey)));
            }
            finally
            {
                // Releasing here covers the success path, the 409 on a key mismatch, and any
                // exception.
                timelineLock.Dispose();
            }
        }
        catch (Exception e)
        {
            // Unlike GET, every exception is logged, since this action observes no request token.
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineId));
            throw;
        }
    }
}
