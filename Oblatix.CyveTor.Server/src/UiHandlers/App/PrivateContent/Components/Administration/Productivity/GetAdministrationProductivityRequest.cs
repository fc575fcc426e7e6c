/*
 * Parameterless mediator request for the administration productivity view, tagged for private UI
 * access and answered with GetAdministrationProductivityResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.Private)]
public record GetAdministrationProductivityRequest : IRequest<GetAdministrationProductivityResponse>;
