/*
 * Replaces the workplace rule list with the rules sent from the administration screen. Each
 * incoming model is parsed into a WorkplaceRule. Its IP text is split into an address and a subnet
 * mask, and its rule type text is turned into a rule type value. The whole list is converted
 * before SetWorkplaceRules is called, so one invalid rule stops the save and nothing is committed.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Workplaces.Settings;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

[UiRequest(UiRequestAccess.AuthenticatedUserRequired)]
public record SaveWorkplaceRulesRequest(WorkplaceRuleSettingsModel[] Rules) : IRequest<Unit>;

public class SaveWorkplaceRulesRequestHandler : IRequestHandler<SaveWorkplaceRulesRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ILogger<SaveWorkplaceRulesRequestHandler> _logger;

    public SaveWorkplaceRulesRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings,
        ILogger<SaveWorkplaceRulesRequestHandler> logger)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _logger = logger;
    }

    public async Task<Unit> Handle(SaveWorkplaceRulesRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
        var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        using (updater)
        {
            // ToArray forces the lazy Select to run here, so any ArgumentValidationException is
            // thrown before the setter receives anything, and an empty Rules array passes an empty
            // array.
            updater.SetWorkplaceRules(
                request.Rules.Select(rule =>
                    {
                        // The IP is checked before the type, so a rule with both a bad IP and a
                        // bad type reports the IP error; the handler's logger is handed to the
                        // parser.
                        if (WorkplaceSettingsFormatter.TryParseIpAddress(rule.IpAddress, out var ipAddress, out var subnetMask, _logger))
                        {
                            var workplaceRuleType = WorkplaceSettingsFormatter.ParseWorkplaceRuleType(rule.RuleType);
                            // A null result means the rule type text was not recognised.
                            if (workplaceRuleType == null)
                            {
                                throw new ArgumentValidationException($"Rule type not correct: {rule.RuleType}");
                            }
                            return new WorkplaceRule(workplaceRuleType.Value, ipAddress, subnetMask, rule.Workplace);
                        }
                        throw new ArgumentValidationException($"Could not parse ip Address {rule.IpAddress}");
                    })
                    .ToArray());

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
    }
}
