/*
 * Copies auto-tag activities into a user's tag timeline over a range of days, as a background
 * task. The handler resolves the target user and tag mode, hands the range to the runner under a
 * key per target user, and returns at once. A second start for the same user while one is running
 * becomes a validation error. The service walks the range one day at a time: it reads that day's
 * auto-tag activities, keeps those whose tags are approved, and saves them, passing the updated
 * tag timeline from each day's save on to the next.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Starts the range transfer and returns before it finishes; progress and errors go to the
/// requesting user through a notification that carries in-progress and error message keys.
/// </summary>
public class TransferAutoTagsToTagsForRangeRequestHandler(
    TagEditingUserHelper tagEditingUserHelper,
    LongRunningTaskRunner longRunningTaskRunner,
    TransferAutoTagsToTagsForRangeService transferAutoTagsToTagsForRangeService,
    IUserAccessor userAccessor) : IRequestHandler<TransferAutoTagsToTagsForRangeRequest, Unit>
{
    public async Task<Unit> Handle(
        TransferAutoTagsToTagsForRangeRequest request,
        CancellationToken cancellationToken)
    {
        var currentUser = userAccessor.User;
        var user = await tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);
        // The mode is parsed ignoring case before anything is started, so an unknown mode value
        // throws here and no task is queued.
        var mode = Enum.Parse<TagMode>(request.TagMode, true);

        try
        {
            // The key uses the target user's id rather than the requester's, so two requests to
            // transfer for the same user collide on it.
            var key = $"TransferAutoTagsToTags/{user.UserId}";
            longRunningTaskRunner.StartAndForget(key, CreateNotification.UserInProgress(
                    currentUser.UserId,
                    $"TransferAutoTagsToTagsForRange/{user.UserId}",
                    null,
                    key,
                    "dayView.copyAutoTagsToTagsInProgress",
                    "dayView.copyAutoTagsToTagsError"),
                async ct =>
                {
                    await transferAutoTagsToTagsForRangeService.TransferAutoTagsToTagsAsync(
                        request.From,
                        request.To,
                        user, mode, request.TimelineKey, ct);
                });
        }
        catch (TaskAlreadyRunningException)
        {
            // A duplicate start reaches the caller as a validation error with its own error code,
            // not as the runner's exception.
            throw new OperationValidationException("Transfer autotags to tags is already running",
                "AutoTags/DuplicateTransferTask");
        }

        return Unit.Value;
    }
}

/// <summary>
/// Does the range transfer itself, repeating for each date the same read, filter and save steps
/// that the single-day handler does once.
/// </summary>
public class TransferAutoTagsToTagsForRangeService(
    TagService tagService,
    ApprovedTagsService approvedTagsService,
    AutoTagActivityReader autoTagActivityReader,
    ITimelineService timelineService,
    GlobalAppSettings globalAppSettings,
    ServerTagTimelineService serverTagTimelineService,
    IUserAccessor userAccessor)
{
    public async Task TransferAutoTagsToTagsAsync(DateOnly from, DateOnly to, ServerUser user,
        TagMode tagMode, string timelineKey, CancellationToken cancellationToken)
    {
        var autoTagTimeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                                  .ConfigureAwait(false)
                              ?? throw new NotFoundException("Timeline " + timelineKey + " not found");

        // The settings snapshot is taken once, so every day in the range uses the same day-start
        // shift.
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        var tagTimeline = await serverTagTimelineService
            .EnsureServerTagTimelineCreatedForUserAsync(
                user, cancellationToken)
            .ConfigureAwait(false);

        // Approved tags are resolved once before the loop, for the current user. That user can
        // differ from the target user when someone else's tags are being edited.
        var approvedTagsContainer = await approvedTagsService
            .GetApprovedTagsContainerForCurrentUserAsync(cancellationToken)
            .ConfigureAwait(false);

        // Dates are handled in order. Each day's window runs from the shifted real start to the
        // shifted real end, so a day need not begin at midnight.
        foreach (var date in from.Through(to))
        {
            var autoTagActivities = await autoTagActivityReader.GetActivitiesAsync(
                    autoTagTimeline,
                    date.RealDayStartTime(dayStartShift),
                    date.RealDayEndTime(dayStartShift),
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            // Times pass through CreateValidOrNull. An activity is kept only if the approved
            // container accepts the single tags of its combination.
            var activitiesToSave = autoTagActivities
                .Select(a => new TagActivityToSave(null, a.Name, a.Notes,
                    ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
                .Where(a => approvedTagsContainer.IsApproved(a.TagCombination.GetAllSingleTagsInSingleCasingFromTagCombination()))
                .ToArray();

            // The editor name is null when users edit their own tags and is the target user's
            // username otherwise. Days with nothing approved still call SaveAsync, with an empty
            // array.
            var saveResult = await tagService.SaveAsync(tagTimeline, activitiesToSave, tagMode,
                user.UserId == userAccessor.User.UserId ? null : user.Username,
                cancellationToken).ConfigureAwait(false);
            // The next day's save must start from this returned timeline; reusing the timeline
            // fetched before the loop would base later days on the state before earlier days were
            // saved.
            tagTimeline = saveResult.UpdatedTimeline;
        }
    }
}
