/*
 * Answers whether a workplace rule IP address string parses. It runs the shared settings
 * formatter, keeps only its success flag and discards the parsed values, and it returns the result
 * in an already completed task.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Workplaces.Settings;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

public record WorkplaceRuleIpValidationResponse(bool IsValid);

public class WorkplaceRuleIpValidationRequestHandler : IRequestHandler<WorkplaceRuleIpValidationRequest, WorkplaceRuleIpValidationResponse>
{
    public Task<WorkplaceRuleIpValidationResponse> Handle(WorkplaceRuleIpValidationRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(new WorkplaceRuleIpValidationResponse(
            WorkplaceSettingsFormatter.TryParseIpAddress(request.IpAddress, out _, out _, null)));
    }
}
