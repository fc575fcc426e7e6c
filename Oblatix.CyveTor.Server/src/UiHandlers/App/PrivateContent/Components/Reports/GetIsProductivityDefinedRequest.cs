/*
 * Mediator request with no fields, marked for User access, answered by
 * GetIsProductivityDefinedResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

[UiRequest(UiRequestAccess.User)]
public record GetIsProductivityDefinedRequest:IRequest<GetIsProductivityDefinedResponse>;
