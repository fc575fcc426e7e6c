/*
 * Defines the SaveTag request contract, restricted to authenticated callers. It carries the tag's
 * activity, combination, notes, time intervals and repeat flags, and the response returns timeline
 * details with an optional error status code.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.Authenticated)]
public record SaveTagRequest(
    int? ActivityId,
    string TagCombination,
    string? Notes,
    bool IsBillable,
    TagTimeInterval[] TimeIntervals,
    bool EachDay,
    bool OnlyWeekdays,
    DateOnly Date,
    int? UserId
    ) : IRequest<SaveTagResponse>;

public record TagTimeInterval(
    DateTime Start,
    DateTime End
    );

public record SaveTagResponse(
    TimelineDetailsModel TimelineDetails,
    int? ErrorStatusCode = null
    );
