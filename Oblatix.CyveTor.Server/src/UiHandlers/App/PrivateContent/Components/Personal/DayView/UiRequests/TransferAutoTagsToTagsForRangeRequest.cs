/*
 * Carries a From–To date range, an optional user id, a tag mode and a timeline key; handling
 * returns Unit, with access set by UiRequest.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.CharacterSystemAuthenticated)]
public record TransferAutoTagsToTagsForRangeRequest(
	DateOnly From,
	DateOnly To,
	int? UserId,
	string TagMode,
	string TimelineKey) : IRequest<Unit>;
