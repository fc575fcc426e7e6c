/*
 * Copies one day's auto-tag activities from a chosen timeline into a user's tag timeline and
 * reports whether any were held back. It resolves the user whose tags will be edited and reads the
 * activities inside that date's shifted window. It turns them into tag activities, keeps those
 * whose tags are approved for the current user, and saves them with the requested tag mode. The
 * result code compares how many were read with how many were saved.
 */
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Reporting.Activities;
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
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class TransferAutoTagsToTagsRequestHandler
    : IRequestHandler<TransferAutoTagsToTagsRequest, TransferAutoTagsToTagsResponse>
{
    private readonly TagService _tagService;
    private readonly ApprovedTagsService _approvedTagsService;
    private readonly AutoTagActivityReader _autoTagActivityReader;
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;
    private readonly IUserAccessor _userAccessor;

    public TransferAutoTagsToTagsRequestHandler(
        TagService tagService,
        ApprovedTagsService approvedTagsService,
        AutoTagActivityReader autoTagActivityReader,
        ITimelineService timelineService,
        GlobalAppSettings globalAppSettings,
        ServerTagTimelineService serverTagTimelineService,
        TagEditingUserHelper tagEditingUserHelper,
        IUserAccessor userAccessor)
    {
        _tagService = tagService;
        _approvedTagsService = approvedTagsService;
        _autoTagActivityReader = autoTagActivityReader;
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
        _serverTagTimelineService = serverTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
        _userAccessor = userAccessor;
    }

    public async Task<TransferAutoTagsToTagsResponse> Handle(
        TransferAutoTagsToTagsRequest request,
        CancellationToken cancellationToken)
    {
        // Resolving the user first means a refused or unknown target fails before any timeline is
        // read.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);

        // Read from a settings snapshot, the shift decides where this date's real day starts and
        // ends.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // A null timeline becomes a NotFoundException naming the requested key.
        var timeline = await _timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken).ConfigureAwait(false) ??
            throw new NotFoundException("Timeline " + request.TimelineKey + " not found");
        var autoTagActivities = await _autoTagActivityReader.GetActivitiesAsync(
            timeline,
            request.Date.RealDayStartTime(dayStartShift),
            request.Date.RealDayEndTime(dayStartShift),
            null,
            cancellationToken).ConfigureAwait(false);

        // Approval is checked against the current user's approved tags, even when another user's
        // tags are edited.
        var approvedTagsContainer = await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken)
            .ConfigureAwait(false);
        // The new activities have no id, and an invalid start and end pair gives a null interval.
        // Only the tag check removes entries, so this array is never longer than the one read.
        var activitiesToSave = autoTagActivities
            .Select(a => new TagActivityToSave(
                null,
                a.Name,
                a.Notes,
                ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
            .Where(a => approvedTagsContainer.IsApproved(a.TagCombination.GetAllSingleTagsInSingleCasingFromTagCombination()))
            .ToArray();

        // This makes sure the target user's tag timeline exists before saving into it.
        var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken)
            .ConfigureAwait(false);

        // Parsing ignores case; an unknown name throws here, after the reads but before anything
        // is saved.
        var tagMode = Enum.Parse<TagMode>(request.TagMode, true);
        // The final argument is null when users edit their own tags; otherwise it is the target
        // user's username.
        await _tagService.SaveAsync(
            tagTimeline,
            activitiesToSave,
            tagMode,
            user.UserId == _userAccessor.User.UserId ? null : user.Username,
            cancellationToken).ConfigureAwait(false);

        // The approved activities are saved either way. For example, 5 activities read and 3
        // approved gives 5 > 3, so the result is SomeTagsNotAllowed; 0 read and 0 approved gives
        // Success.
        if (autoTagActivities.Length > activitiesToSave.Length)
        {
            return new TransferAutoTagsToTagsResponse(TransferAutoTagsToTagsResultCode.SomeTagsNotAllowed);
        }

        return new TransferAutoTagsToTagsResponse(TransferAutoTagsToTagsResultCode.Success);
    }
}
