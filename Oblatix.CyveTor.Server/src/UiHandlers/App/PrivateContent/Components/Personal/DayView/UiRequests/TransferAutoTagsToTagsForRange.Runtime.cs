/*
 * Starts a background transfer of auto tags into tags over a date range and returns at once. It
 * resolves the user whose tags will be edited and parses the tag mode first, so bad input fails
 * before any background work starts. The heavy work runs on the long-running task runner, which
 * calls the range service. Progress and failures reach the requesting user through the attached
 * notification. A second start for the same target user is turned into a validation error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class TransferAutoTagsToTagsForRangeRequestHandler : IRequestHandler<TransferAutoTagsToTagsForRangeRequest, Unit>
{
    private readonly TagEditingUserHelper _tagEditingUserHelper;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly TransferAutoTagsToTagsForRangeService _transferAutoTagsToTagsForRangeService;
    private readonly IUserAccessor _userAccessor;

    public TransferAutoTagsToTagsForRangeRequestHandler(
        TagEditingUserHelper tagEditingUserHelper,
        LongRunningTaskRunner longRunningTaskRunner,
        TransferAutoTagsToTagsForRangeService transferAutoTagsToTagsForRangeService,
        IUserAccessor userAccessor)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
        _longRunningTaskRunner = longRunningTaskRunner;
        _transferAutoTagsToTagsForRangeService = transferAutoTagsToTagsForRangeService;
        _userAccessor = userAccessor;
    }

    public async Task<Unit> Handle(TransferAutoTagsToTagsForRangeRequest request, CancellationToken cancellationToken)
    {
        // Read the caller here, on the request thread: the notification goes to the caller, who
        // may differ from the user whose tags are edited.
        var currentUser = _userAccessor.User;
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);
        // Parsing ignores case, and an unknown mode name throws before any task is started.
        var tagMode = Enum.Parse<TagMode>(request.TagMode, true);

        try
        {
            // The task key ends in the target user's id, so only one transfer per target user can
            // run at a time; starting another throws TaskAlreadyRunningException.
            _longRunningTaskRunner.StartAndForget(
                "TransferAutoTagsToTags/" + user.UserId,
                CreateNotification.UserInProgress(
                    currentUser.UserId,
                    "TransferAutoTagsToTagsForRange/" + user.UserId,
                    null,
                    "TransferAutoTagsToTags/" + user.UserId,
                    "dayView.copyAutoTagsToTagsInProgress",
                    "dayView.copyAutoTagsToTagsError",
                    null),
                async ct =>
                {
                    // This uses the token the runner passes in, not the request's token, so the
                    // work is tied to the background task rather than to the request.
                    await _transferAutoTagsToTagsForRangeService.TransferAutoTagsToTagsAsync(
                        request.From,
                        request.To,
                        user,
                        tagMode,
                        request.TimelineKey,
                        ct);
                });
        }
        catch (TaskAlreadyRunningException)
        {
            // Reports the clash as an operation validation error with its own code instead of
            // letting the runner's exception escape.
            throw new OperationValidationException(
                "Transfer autotags to tags is already running",
                "AutoTags/DuplicateTransferTask");
        }

        // Completion or failure of the transfer is reported only through the notification, not
        // through this result.
        return Unit.Value;
    }
}
