/*
 * Declares a parameterless request, allowed with app access, whose answer is a
 * GetUserConnectionTypesResponse.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

[UiRequest(UiRequestAccess.App)]
public record GetUserConnectionTypesRequest : IRequest<GetUserConnectionTypesResponse>;
