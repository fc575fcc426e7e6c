/*
 * Handles a UI request to delete one activity from a timeline. The timeline is first resolved by
 * its key with edit-content access. Then the single activity id is wrapped in a one-element
 * collection and passed to the activity service's bulk delete.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

using Shared = Oblatix.CyveTor.Shared;
[UiRequest(UiRequestAccess.AuthorizedTimelineRead)]
public record DeleteActivityRequest(int ActivityId, string TimelineKey)
	: IRequest<Unit>;

public class DeleteActivityRequestHandler(
	Shared.TimelineEntities.ActivityService activityService,
	TimelineServiceHelper timelineServiceHelper
)
	: IRequestHandler<DeleteActivityRequest, Unit>
{
	public async Task<Unit> Handle(DeleteActivityRequest request, CancellationToken cancellationToken)
	{
		// Edit-content access is requested here, even though the request attribute only declares
		// timeline-read access.
		var timelineWithTimeSpan
			= await timelineServiceHelper
				.GetTimelineAsync(request.TimelineKey, TimelineAccessType.EditContent, cancellationToken)
				.ConfigureAwait(false);

		var timeline = timelineWithTimeSpan;
		await activityService.DeleteActivitiesAsync(timeline, [request.ActivityId], cancellationToken: cancellationToken);

		// Unit.Default only marks completion, and no data goes back to the caller.
		return Unit.Default;
	}
}
