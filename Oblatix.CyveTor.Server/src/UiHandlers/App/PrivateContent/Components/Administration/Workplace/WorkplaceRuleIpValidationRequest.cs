/*
 * Carries one rule IP string to be checked, answered with a WorkplaceRuleIpValidationResponse, and
 * only authenticated users may send it.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

[UiRequest(UiRequestAccess.AuthenticatedUserRequired)]
public record WorkplaceRuleIpValidationRequest(string IpAddress) : IRequest<WorkplaceRuleIpValidationResponse>;
