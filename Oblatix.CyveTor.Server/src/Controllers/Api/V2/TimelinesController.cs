/*
 * Lists the timelines visible to the caller and creates or republishes a master timeline that
 * receives activity updates from a device. GET passes its key, ownership, environment and schema
 * filters to a handler helper and builds the resource with callbacks for owner lookup, lock state
 * and legacy ids. POST stamps the client environment with the request's address and takes a
 * three-second update lock on the key. It then resolves the schema from the legacy type names,
 * deletes an existing timeline the caller may republish, creates the new one, and releases the
 * lock. Conflicts during creation become 409 responses.
 */
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Legacy;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Data;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;

[Authorize]
[Route("api/timelines")]
public class TimelinesController : Controller
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineLockService _timelineLockService;
    private readonly IWebRequest _request;
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public TimelinesController(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineLockService timelineLockService, IWebRequest request, TimelinesHandlerHelper timelinesHandlerHelper, LegacyTimelineDatabase legacyTimelineDatabase, IUris uris, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineLockService = timelineLockService;
        _request = request;
        _timelinesHandlerHelper = timelinesHandlerHelper;
        _uris = uris;
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _legacyTimelineDatabase = legacyTimelineDatabase;
    }

    [HttpGet, ApiVersion(2)]
    public async Task<TimelinesResource> Get(string timelineKey, bool ownedOnly, string[] environmentId, string schemaName, CancellationToken cancellationToken)
    {
        var timelines = await _timelinesHandlerHelper.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, IncludeTimelineSourceType.All, cancellationToken);
        // Owners are looked up by id in the helper's user dictionary, lock state is queried per
        // timeline key, and legacy ids are loaded per publish key with the token the resource
        // supplies.
        var result = await TimelinesResource.CreateAsync(_uris, _userAccessor.User.UserId, timelines.Timelines.ToArray(), timelines.TimelineEnvironments, (id) => timelines.Users[id],
            (id) => _timelineLockService.IsTimelineLocked(id), (publishKey, cancellationToken2) => _legacyTimelineDatabase.GetLegacyTimelineIdAsync(publishKey, cancellationToken2), cancellationToken);
        return result;
    }


    [HttpPost, ApiVersion(2)]
    public async Task<IActionResult> Post([FromBody] TimelineResource timelineResource)
    {
        // With no UpdateState in the body, both the initial update key and data are null.
        var deviceUpdateState = new DeviceUpdateState(timelineResource.UpdateState?.UpdateKey, timelineResource.UpdateState?.UpdateData);
        // A missing environment is rejected before the lock is taken, so nothing needs releasing.
        if (timelineResource.ClientEnvironment == null)
        {
            throw new InvalidOperationException("ClientEnvironment can not be null.");
        }

        ((dynamic)timelineResource.ClientEnvironment).deviceAddress = _request.ClientAddress; // Fill in IP address from server side
        
        // Acquisition sits outside the try block: any exception from it, such as a timeout, leaves
        // this action directly, and the finally block is never reached because no lock exists.
        var timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineResource.TimelineKey, TimeSpan.FromSeconds(3));
        Timeline timeline;
        try
        {
            // Type and generic type names must match a known schema; an unknown pair gets a 422
            // before a timeline of the same key is deleted for a republish.
            var schema = LegacyTimelineTypeSchemaMap.GetSchema(timelineResource.TimelineType.TypeName, timelineResource.TimelineType.GenericTypeName);
            if (schema == null)
            {
                return StatusCode(422, "Invalid timeline type or generic type " +
                    $"('{timelineResource.TimelineType.TypeName}', '{timelineResource.TimelineType.GenericTypeName}'.");
            }

            //remove previous timeline, if republish
            timeline = await _timelineService.GetTimelineAsync(timelineResource.TimelineKey);
            // The existing timeline is removed only when the helper allows the caller to republish
            // it. Otherwise creation goes ahead with the key still in use, which can end in the
            // duplicate-timeline 409.
            if (timeline != null && _timelinesHandlerHelper.CanTimelineBeRepublished(timeline, _userAccessor.User.UserId))
            {
                // The deletion is recorded with the reason "Republish" and the client's
                // environment.
                await _timelineService.DeleteTimelineAsync(timelineResource.TimelineKey, "Republish", SystemEnvironment.CreateFromLegacy(timelineResource.ClientEnvironment));
            }

            // The master timeline is owned by the caller and starts with an empty list, the
            // initial update state and an empty source id map.
            var createTimeline = CreateTimeline.MasterWithActivitiesUpdateProtocol(timelineResource.TimelineKey, _userAccessor.User.UserId, timelineResource.Name,
                schema, [], deviceUpdateState, new Dictionary<int, string>(), null, SystemEnvironment.CreateFromLegacy(timelineResource.ClientEnvironment));
            timeline = await _timelineService.CreateTimelineAsync(createTimeline);
        }
        catch (InvalidOperationException e)
        {
            // Any InvalidOperationException thrown in the try block, whether from lookup, deletion
            // or creation, is reported as a duplicate environment and answered with 409.
            Profiler.Error(e, "Duplicate environment error.");
            ApplicationLog.WriteError(e);
            ApplicationLog.WriteInfo("Duplicate environment error: " + HttpContext.GetClientEnvironment()?.ToJson() + "," +
                $"userId: {_userAccessor.User.UserId}," +
                $"username: {_userAccessor.User.Username}");
            return StatusCode(409, "Environment with the same id from other user already exist.");
        }
        catch (DBConcurrencyException e)
        {
            // A DBConcurrencyException is reported as a duplicate key for the same user and also
            // answered with 409.
            Profiler.Error(e, "Duplicate timeline error.");
            ApplicationLog.WriteError(e);
            ApplicationLog.WriteInfo("Duplicate timeline error: " + HttpContext.GetClientEnvironment()?.ToJson() + "," +
                $"userId: {_userAccessor.User.UserId}," +
                $"username: {_userAccessor.User.Username}");
            return StatusCode(409, "Timeline with the same key from same user already exist.");
        }
        finally
        {
            // The lock is released on every path out of the try block, including the 422 and 409
            // returns, before the environment is read.
            timelineLock.Dispose();
        }

        // The environment is read after the lock is released. The response marks the timeline as
        // not locked and carries no legacy id.
        var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId);
        return new ObjectResult(TimelineResource.Create(_uris, _userAccessor.User.UserId, _userAccessor.User, timeline, timelineEnvironment, false, null));
    }
}
