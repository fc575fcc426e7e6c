/*
 * Finds and creates each user's auto-tag timeline. Lookup scans all timelines for one that has the
 * auto-tag schema name and is owned by the user, and only a timeline that is found goes through
 * the authorization check. Creation builds an external timeline tied to a single-instance key
 * derived from the user ID, then hands it to the timeline service, which returns the stored
 * timeline.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ServerTagging;

public class ServerAutoTagTimelineService
{
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineServiceHelper _timelineServiceHelper;

    public ServerAutoTagTimelineService(ITimelineService timelineService, GlobalAppSettings globalAppSettings,
        TimelineServiceHelper timelineServiceHelper)
    {
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
        _timelineServiceHelper = timelineServiceHelper;
    }

    public async Task<Timeline?> GetAutoTagTimelineAsync(int userId, Operation operation,
        CancellationToken cancellationToken = default)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws InvalidOperationException if the user owns more than one matching
        // timeline, rather than picking one of them.
        var autoTagTimeline = timelines.SingleOrDefault(t =>
            t.Schema.Type.Name == "CyveTor/AutoTags" &&
            t.OwnerId == userId);
        // A missing timeline returns null before any authorization check, so callers get null
        // here, not a SecurityException.
        if (autoTagTimeline == null)
        {
            return null;
        }

        var authorized = await _timelineServiceHelper.IsAuthorizedForTimelineAsync(operation, userId,
            _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId(), cancellationToken).ConfigureAwait(false);

        // Denied access throws instead of returning null, which lets callers tell "no timeline"
        // apart from "not allowed".
        return authorized ? autoTagTimeline : throw new System.Security.SecurityException("Not allowed");
    }

    public Task<Timeline> CreateServerAutoTagTimelineAsync(ServerUser user, SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties,
        CancellationToken cancellationToken)
    {
        // A fresh GUID string becomes the timeline key, while the single-instance key still
        // depends only on the user.
        return CreateServerAutoTagTimelineAsync(Guid.NewGuid().ToString(), user, createdFromEnvironment,
            timelineProperties, cancellationToken);
    }

    public async Task<Timeline> CreateServerAutoTagTimelineAsync(
        string timelineKey,
        ServerUser user, 
        SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties, 
        CancellationToken cancellationToken)
    {
        var singleInstanceKey = GenerateServerAutoTagSingleInstanceKey(user.UserId);
        var create = CreateTimeline.External(
            timelineKey: timelineKey, 
            singleInstanceKey: singleInstanceKey,
            sourceEnvironment: _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment(),
            ownerId: user.UserId,
            name: null,
            schema: ChangeLogSchemas.AutoTag,
            timelineProperties: timelineProperties,
            createdFromEnvironment: createdFromEnvironment);

        var result = await _timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Server autotag timeline '{create.TimelineKey}' created for user '{user.UserId}, {user.Username}'.");
        return result;
    }

    /// <summary>
    /// For user 42 this yields "autotag-42", which differs from the "tag-" prefix that
    /// ServerTagTimelineService uses for ordinary tag timelines.
    /// </summary>
    private string GenerateServerAutoTagSingleInstanceKey(int userId)
    {
        return $"autotag-{userId}";
    }
}
