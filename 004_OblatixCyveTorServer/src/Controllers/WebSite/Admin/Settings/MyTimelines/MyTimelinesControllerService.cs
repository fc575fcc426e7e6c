/*
 * Merges one of a user's timelines into that user's server tag timeline and then deletes the
 * source. The method first checks EditTimelines permission. It loads the source, then finds the
 * owner's server tag timeline, and refuses when either is missing or when both are the same
 * timeline. The tag import runs under an update lock on the target. Deletion of the source runs
 * under a separate lock taken afterwards, so the two locks are never held at once.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    
    public MyTimelinesControllerService(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
        
        // This lookup is passed CancellationToken.None, so the caller's token does not cancel it;
        // later calls do receive the token.
        var sourceTimeline = await _timelineService
            .GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
            .ConfigureAwait(false);
        if (sourceTimeline is null)
        {
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }
        var serverTagTimeline = await _serverTagTimelineService
            .GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
            .ConfigureAwait(false);
        if (serverTagTimeline is null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }
        // Without this guard, the server tag timeline would be merged into itself and then
        // deleted.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }
        
        // Waits up to ten seconds for the lock; the import happens only while the target is
        // locked.
        using(await _timelineLockService
            .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false))
        {
            await _tagImportService
                .ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Merge, cancellationToken)
                .ConfigureAwait(false);
        }
        // The source is deleted only after the import finishes, so an import that throws leaves
        // the source timeline in place.
        using(await _timelineLockService
            .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false))
        {
            // The deletion records a fixed reason and passes null for the third argument.
            await _timelineService
                .DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
