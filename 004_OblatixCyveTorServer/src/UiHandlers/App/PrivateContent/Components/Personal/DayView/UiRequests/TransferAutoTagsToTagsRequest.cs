/*
 * Copies one day's auto-tag activities into the target user's tag timeline within the request and
 * reports whether any were dropped. It reads the auto-tag timeline over the shifted day window and
 * keeps activities whose tags the current user's approved set accepts. It saves them in the parsed
 * tag mode, then compares counts to choose the result code.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Only data-viewing access is required here. UserId is nullable and is passed unchanged to the
/// tag-editing helper, which decides whose tags are edited.
/// </summary>
[UiRequest(UiRequestAccess.CanViewData)]
public record TransferAutoTagsToTagsRequest(DateOnly Date, int? UserId, string TagMode, string TimelineKey)
    : IRequest<TransferAutoTagsToTagsResponse>;

public record TransferAutoTagsToTagsResponse(TransferAutoTagsToTagsResultCode ResultCode);

public class TransferAutoTagsToTagsRequestHandler(
    TagService tagService,
    ApprovedTagsService approvedTagsService,
    AutoTagActivityReader autoTagActivityReader,
    ITimelineService timelineService,
    GlobalAppSettings globalAppSettings,
    ServerTagTimelineService serverTagTimelineService,
    TagEditingUserHelper tagEditingUserHelper,
    IUserAccessor userAccessor) : IRequestHandler<TransferAutoTagsToTagsRequest, TransferAutoTagsToTagsResponse>
{
    public async Task<TransferAutoTagsToTagsResponse> Handle(TransferAutoTagsToTagsRequest request,
        CancellationToken cancellationToken)
    {
        var user = await tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);

        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        var timeline = await timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken)
                           .ConfigureAwait(false)
                       ?? throw new NotFoundException("Timeline " + request.TimelineKey + " not found");

        // The window uses the same day-start shift as the range service, so a single day and that
        // same day inside a range read the same activities.
        var autoTagActivities = await autoTagActivityReader.GetActivitiesAsync(
                timeline,
                request.Date.RealDayStartTime(dayStartShift),
                request.Date.RealDayEndTime(dayStartShift),
                null,
                cancellationToken)
            .ConfigureAwait(false);

        var approvedTagsContainer = await approvedTagsService
            .GetApprovedTagsContainerForCurrentUserAsync(cancellationToken).ConfigureAwait(false);

        var activitiesToSave = autoTagActivities
            .Select(a => new TagActivityToSave(null, a.Name, a.Notes,
                ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
            .Where(a => approvedTagsContainer.IsApproved(a.TagCombination.GetAllSingleTagsInSingleCasingFromTagCombination()))
            .ToArray();

        var tagTimeline = await serverTagTimelineService
            .EnsureServerTagTimelineCreatedForUserAsync(
                user, cancellationToken).ConfigureAwait(false);

        // The mode is parsed ignoring case only after the reads, so an unknown mode throws after
        // the lookups but before anything is saved.
        var tagMode = Enum.Parse<TagMode>(request.TagMode, true);

        // The save runs even when the filter kept nothing, and its result is not used here.
        await tagService.SaveAsync(tagTimeline, activitiesToSave, tagMode,
                user.UserId == userAccessor.User.UserId ? null : user.Username,
                cancellationToken)
            .ConfigureAwait(false);

        // If the approval filter removed any activity, the code is SomeTagsNotAllowed and the
        // approved ones stay saved. For example, 5 read and 3 kept saves 3 and returns
        // SomeTagsNotAllowed, while 0 read returns Success.
        if (autoTagActivities.Length > activitiesToSave.Length)
        {
            return new TransferAutoTagsToTagsResponse(TransferAutoTagsToTagsResultCode.SomeTagsNotAllowed);
        }

        return new TransferAutoTagsToTagsResponse(TransferAutoTagsToTagsResultCode.Success);
    }
}
