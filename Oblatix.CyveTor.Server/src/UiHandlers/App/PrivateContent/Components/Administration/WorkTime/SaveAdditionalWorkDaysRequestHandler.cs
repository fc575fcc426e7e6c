/*
 * Saves the additional work days sent from the UI. After the work-time permission check, it gets a
 * settings updater: tenant-scoped when multitenancy is enabled, global-scope otherwise. It then
 * parses every submitted date with the shared work-free-day format, passes the converted days to
 * the updater and commits. The using declaration disposes the updater when the method ends,
 * whether it returns or throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.WorkTime
{
    /// <summary>
    /// Besides this admin marking, the handler itself asserts the work-time edit permission.
    /// </summary>
    [UiRequestAttribute(UiRequestAccess.Admin)]
    public record SaveAdditionalWorkDaysRequest(SaveAdditionalDaysModel[] Days) : IRequest<SaveAdditionalWorkDaysResponse>;

    public record SaveAdditionalWorkDaysResponse();

    public record SaveAdditionalDaysModel(string Date, string Name);

    public class SaveAdditionalWorkDaysRequestHandler : IRequestHandler<SaveAdditionalWorkDaysRequest, SaveAdditionalWorkDaysResponse>
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;

        public SaveAdditionalWorkDaysRequestHandler(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings appSettings,
            IMultitenancySettings multitenancySettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettings = appSettings;
            _multitenancySettings = multitenancySettings;
        }

        public async Task<SaveAdditionalWorkDaysResponse> Handle(SaveAdditionalWorkDaysRequest request, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

            using IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync(CancellationToken.None)
                : await _appSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            // DateOnly.ParseExact throws FormatException for any date that doesn't match the
            // format exactly. That happens after the updater is obtained but before CommitAsync,
            // so nothing from that request is committed.
            var days = request.Days.Select(x => new WorkDayWithName(
                DateOnly.ParseExact(x.Date, WorkFreeDaysService.WorkFreeDayDateFormat),
                x.Name)).ToArray();

            updater.SetAdditionalWorkDaysDays(days.Select(SpecialWorkDaySettings.Create).ToArray());

            // The request's cancellation token isn't used here, nor when the updater was obtained,
            // so cancelling the request has no effect on the commit.
            await updater.CommitAsync(CancellationToken.None);

            return new SaveAdditionalWorkDaysResponse();
        }
    }
}
