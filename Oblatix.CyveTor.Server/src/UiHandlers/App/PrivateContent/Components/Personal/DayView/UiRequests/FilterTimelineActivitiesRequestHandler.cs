/*
 * Finds which activities on one timeline match a filter string during one date, and returns their
 * ids as strings. The day-start shift from the global app settings decides where that date's time
 * window begins and ends. The resulting query is run through the activity searcher's async stream,
 * which is projected to ids and collected into an array.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Searching;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.AuthorizedTimelineRead)]
public record FilterTimelineActivitiesRequest(string TimelineKey, DateOnly Date, string Filter)
	: IRequest<FilterTimelineActivitiesResponse>;

public record FilterTimelineActivitiesResponse(string[] ActivityIds);

public class FilterTimelineActivitiesRequestHandler(
	ActivitySearcher activitySearcher,
	GlobalAppSettings globalAppSettings
) : IRequestHandler<FilterTimelineActivitiesRequest, FilterTimelineActivitiesResponse>
{
	private readonly ActivitySearcher _activitySearcher
		= activitySearcher;

	private readonly GlobalAppSettings _globalAppSettings
		= globalAppSettings;

	public async Task<FilterTimelineActivitiesResponse> Handle(
		FilterTimelineActivitiesRequest request,
		CancellationToken cancellationToken
	)
	{
		var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
		// Only the requested timeline key is searched. Start and end both come from the same date
		// and the same shift, so the window stays aligned to one shifted day.
		var query = new ActivitySearcherQuery(
			[request.TimelineKey],
			request.Date.StartDateTime(dayStartShift),
			request.Date.EndDateTime(dayStartShift),
			request.Filter
		);

		// Ids are turned into text as results stream in, so an id of 42 becomes "42". The
		// cancellation token goes to both the search and the array collection.
		var activityIds
			= await _activitySearcher
				.SearchAsync(query, cancellationToken)
				.Select(a => a.ActivityId.ToString())
				.ToArrayAsync(cancellationToken);

		return new FilterTimelineActivitiesResponse(activityIds);
	}
}
