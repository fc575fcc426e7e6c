/*
 * Handles a single timeline addressed by its legacy id. GET returns it with its owner, environment
 * and update status, DELETE removes it, and PATCH changes the device display name of its
 * environment. Each action first resolves the id through the legacy timeline database. GET leaves
 * the access check to a handler helper. DELETE acts only when the timeline exists, so an unknown
 * id succeeds silently. PATCH checks write access itself and logs and rethrows any failure.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Legacy;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;

[Authorize]
[Route("api/timelines/{timelineId}")]
public class TimelineController : Controller
{
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly ErrorHelper _errorHelper;

    public TimelineController(TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper, TimelineHandlerHelper timelineHandlerHelper, LegacyTimelineDatabase legacyTimelineDatabase, IUris uris, IUserAccessor userAccessor, ErrorHelper errorHelper)
    {
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineHandlerHelper = timelineHandlerHelper;
        _legacyTimelineDatabase = legacyTimelineDatabase;
        _uris = uris;
        _userAccessor = userAccessor;
        _errorHelper = errorHelper;
    }

    [HttpGet, ApiVersion(2)]
    public async Task<object> Get(string timelineId, CancellationToken cancellationToken)
    {
        var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);
        // The helper is asked for read access with all source types included; its owner,
        // environment and IsUpdating values feed the resource.
        var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.All, cancellationToken);
        // The caller's user id is passed so the resource is built relative to the requester, and
        // the legacy id is looked up by the publish key.
        return TimelineResource.Create(_uris, _userAccessor.User.UserId, timelineResult.Owner, timelineResult.Timeline, timelineResult.TimelineEnvironment, timelineResult.IsUpdating, await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timelineResult.Timeline.PublishKey, cancellationToken));
    }

    [HttpDelete, ApiVersion(2)]
    public async Task Delete(string timelineId)
    {
        var timelineResult = await _legacyTimelineDatabase.GetTimelineAsync(timelineId);
        if (timelineResult != null)
        {
            // Deletion runs with CancellationToken.None, so a client disconnect cannot stop it
            // partway.
            await _timelineHandlerHelper.DeleteTimelineAsync(timelineResult.TimelineKey, CancellationToken.None);
        }
    }

    [HttpPatch, ApiVersion(2)]
    public async Task Patch(string timelineId, [FromBody] UpdateTimelineResource updateTimeline)
    {
        try
        {
            var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId);
            if (timeline == null)
            {
                throw new NotFoundException($"Timeline does not exist: {timelineId}");
            }
            // A timeline with no environment has no display name to change, so the request ends
            // with no effect, before any access check.
            if (timeline.EnvironmentId == null)
            {
                return;
            }
            var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId);
            // The environment, which may be null, supplies the current display name used in the
            // write-access check.
            var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment),
                timeline.EnvironmentId, TimelineAccessType.Write, CancellationToken.None);
            if (!hasAccess)
            {
                throw new SecurityException("Not allowed.");
            }
            // A null value leaves the name unchanged, while an empty string clears it to null.
            if (updateTimeline.UpdateDeviceDisplayName != null)
            {
                var newDeviceDisplayName = updateTimeline.UpdateDeviceDisplayName == string.Empty ? null : updateTimeline.UpdateDeviceDisplayName;
                // Nothing is written when the value is unchanged. With no stored environment the
                // current name compares as null, so clearing writes nothing but setting "Laptop"
                // creates the record.
                if (timelineEnvironment?.DeviceDisplayName != newDeviceDisplayName)
                {
                    // The last argument is true only when the timeline has a source.
                    await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(timeline.EnvironmentId, newDeviceDisplayName, timeline.OwnerId, timeline.Source != null);
                }
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineId));
            throw;
        }
    }
}
