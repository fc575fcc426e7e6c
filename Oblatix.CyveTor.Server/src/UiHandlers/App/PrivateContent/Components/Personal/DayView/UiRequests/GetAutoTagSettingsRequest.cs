/*
 * A request with an optional user id, answered with GetAutoTagSettingsResponse; its attribute
 * limits callers to the UI.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.CallOnlyByUi)]
public record GetAutoTagSettingsRequest(int? UserId) : IRequest<GetAutoTagSettingsResponse>;
