/*
 * Copies approved auto-tag activities from a chosen timeline into a user's tag timeline, one day
 * at a time. The auto-tag timeline, the day-start shift, the user's tag timeline and the
 * approved-tag list are each loaded once before the loop. For each date, that day's shifted window
 * is read, turned into tag activities, filtered to approved tags and saved. The timeline returned
 * by each save is carried into the next date's save.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class TransferAutoTagsToTagsForRangeService
{
    private readonly TagService _tagService;
    private readonly ApprovedTagsService _approvedTagsService;
    private readonly AutoTagActivityReader _autoTagActivityReader;
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly IUserAccessor _userAccessor;

    public TransferAutoTagsToTagsForRangeService(
        TagService tagService,
        ApprovedTagsService approvedTagsService,
        AutoTagActivityReader autoTagActivityReader,
        ITimelineService timelineService,
        GlobalAppSettings globalAppSettings,
        ServerTagTimelineService serverTagTimelineService,
        IUserAccessor userAccessor)
    {
        _tagService = tagService;
        _approvedTagsService = approvedTagsService;
        _autoTagActivityReader = autoTagActivityReader;
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
        _serverTagTimelineService = serverTagTimelineService;
        _userAccessor = userAccessor;
    }

    public async Task TransferAutoTagsToTagsAsync(
        DateOnly from,
        DateOnly to,
        ServerUser user,
        TagMode tagMode,
        string timelineKey,
        CancellationToken cancellationToken)
    {
        // A missing timeline throws NotFoundException before any day is read or saved.
        var autoTagTimeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) ??
            throw new NotFoundException("Timeline " + timelineKey + " not found");

        // The shift moves each date's real start and end, so one date's window need not begin at
        // midnight.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken)
            .ConfigureAwait(false);
        // Approved tags are looked up for the current user, not for the target user, and reused
        // for every date.
        var approvedTagsContainer = await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each date is saved on its own, so an exception part way through leaves the earlier dates
        // already saved.
        foreach (var date in from.Through(to))
        {
            var autoTagActivities = await _autoTagActivityReader.GetActivitiesAsync(
                autoTagTimeline,
                date.RealDayStartTime(dayStartShift),
                date.RealDayEndTime(dayStartShift),
                null,
                cancellationToken)
                .ConfigureAwait(false);

            // The new activities have no id, and an invalid start and end pair gives a null
            // interval. The filter keeps only activities whose single tags are all approved, so
            // unapproved ones are dropped without notice.
            var activitiesToSave = autoTagActivities
                .Select(a => new TagActivityToSave(
                    null,
                    a.Name,
                    a.Notes,
                    ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
                .Where(a => approvedTagsContainer.IsApproved(a.TagCombination.GetAllSingleTagsInSingleCasingFromTagCombination()))
                .ToArray();

            // The final argument is null when users edit their own tags; otherwise it is the
            // target user's username.
            var saveResult = await _tagService.SaveAsync(
                tagTimeline,
                activitiesToSave,
                tagMode,
                user.UserId == _userAccessor.User.UserId ? null : user.Username,
                cancellationToken).ConfigureAwait(false);

            // Later dates save against the timeline this save returned rather than the one loaded
            // before the loop.
            tagTimeline = saveResult.UpdatedTimeline;
        }
    }
}
