/*
 * Requests the personal leave legend for a given year; the UiRequest attribute admits only
 * authenticated users.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

[UiRequest(UiRequestAccess.AuthenticatedUser)]
public record GetPersonalLeaveLegendRequest(int Year) : IRequest<GetPersonalLeaveLegendResponse>;
