/*
 * Locates, classifies and creates the per-user server tag timeline. A user's timeline is fetched
 * through the single-instance key "tag-{userId}" instead of by scanning all timelines. Both the
 * lookup path and the ensure path first confirm that the user exists in the user database and
 * return null if not. The ensure path creates the timeline with the current environment when the
 * lookup finds nothing. Classification compares only environment ID and schema name and does not
 * touch storage.
 */
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ServerTagging;

public class ServerTagTimelineService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;

    public ServerTagTimelineService(IUserDatabase userDatabase, ITimelineService timelineService, 
        GlobalAppSettings globalAppSettings)
    {
        _userDatabase = userDatabase;
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Timeline?> GetServerTagTimelineAsync(int userId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the user query, so an already cancelled call does no
        // database work.
        cancellationToken.ThrowIfCancellationRequested();

        var users = await _userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false);
        // Unknown users yield null without any timeline query.
        if (users.Any())
        {
            var singleInstanceKey = GenerateServerTagSingleInstanceKey(userId);
            var tagTimeline = await _timelineService
                                    .GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken)
                                    .ConfigureAwait(false);

            return tagTimeline;
        }

        return null;
    }

    public bool IsServerTagTimeline(Timeline timeline)
    {
        // Uses the configured environment ID as the device environment, so a timeline only counts
        // if it belongs to this environment.
        return IsServerTagTimeline(timeline, _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId());
    }

    public bool IsServerTagTimeline(Timeline timeline, string deviceEnvironmentId)
    {
        return IsServerTagTimeline(timeline.EnvironmentId, timeline.Schema.Type.Name, deviceEnvironmentId);
    }

    /// <summary>
    /// True only when both values match: for example, a Tag-schema timeline from another
    /// environment ID returns false.
    /// </summary>
    public bool IsServerTagTimeline(string timelineEnvironmentId, string timelineSchemaName, string deviceEnvironmentId)
    {
        return timelineEnvironmentId == deviceEnvironmentId &&
               timelineSchemaName == ChangeLogSchemas.Tag.Type.Name;
    }

    public async Task<Timeline?> EnsureServerTagTimelineCreatedForUserAsync(ServerUser user,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var users = await _userDatabase.GetUsersAsync(cancellationToken, user.UserId).ConfigureAwait(false);
        if (!users.Any())
        {
            return null;
        }

        var environment = _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment();
        var singleInstanceKey = GenerateServerTagSingleInstanceKey(user.UserId);

        // The ?? runs creation only when the lookup returns null. The created timeline records the
        // current environment as its origin and has no properties.
        var tagTimeline = await _timelineService.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken)
                                                .ConfigureAwait(false) ??
                          await CreateServerTagTimelineAsync(user, environment, null, cancellationToken)
                              .ConfigureAwait(false);

        return tagTimeline;
    }

    public Task<Timeline> CreateServerTagTimelineAsync(ServerUser user, SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties,
        CancellationToken cancellationToken)
    {
        // Generates a random GUID key; timelines created through either overload for the same user
        // share the same single-instance key.
        return CreateServerTagTimelineAsync(Guid.NewGuid().ToString(), user, createdFromEnvironment,
            timelineProperties, cancellationToken);
    }

    public async Task<Timeline> CreateServerTagTimelineAsync(string timelineKey, ServerUser user, 
        SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties, 
        CancellationToken cancellationToken)
    {
        var singleInstanceKey = GenerateServerTagSingleInstanceKey(user.UserId);
        // A ServerMaster timeline carrying the "tag-" single-instance key is what a later
        // GetTimelineBySingleInstanceKeyAsync lookup finds.
        var parameters = CreateTimeline.ServerMaster(
            timelineKey: timelineKey, 
            singleInstanceKey: singleInstanceKey,
            sourceEnvironment: _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment(),
            ownerId: user.UserId,
            name: null,
            schema: ChangeLogSchemas.Tag,
            timelineProperties: timelineProperties,
            createdFromEnvironment: createdFromEnvironment);
        var timeline = await _timelineService.CreateTimelineAsync(parameters, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Server tag timeline '{parameters.TimelineKey}' created for user '{user.UserId}, {user.Username}'.");
        return timeline;
    }

    /// <summary>
    /// For user 42 this yields "tag-42".
    /// </summary>
    private string GenerateServerTagSingleInstanceKey(int userId)
    {
        return $"tag-{userId}";
    }
}
