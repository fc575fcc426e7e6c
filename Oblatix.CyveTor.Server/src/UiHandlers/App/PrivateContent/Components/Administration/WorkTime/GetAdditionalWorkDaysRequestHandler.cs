/*
 * Returns the configured additional work days to the UI. It checks that the caller may edit
 * work-time settings, reads a snapshot of the global app settings, and turns each stored entry's
 * date key into a string and takes its name.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.WorkTime
{
    /// <summary>
    /// Date is text written with the shared work-free-day format and invariant culture. The save
    /// handler parses dates with the same format.
    /// </summary>
    public record AdditionalDaysModel(string Date, string Name);

    public class GetAdditionalWorkDaysRequestHandler : IRequestHandler<GetAdditionalWorkDaysRequest, GetAdditionalWorkDaysResponse>
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _appSettings;

        public GetAdditionalWorkDaysRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings appSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettings = appSettings;
        }

        public Task<GetAdditionalWorkDaysResponse> Handle(GetAdditionalWorkDaysRequest request, CancellationToken cancellationToken)
        {
            // The permission check runs before the settings snapshot is taken.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

            var appSettings = _appSettings.GetSnapshot();
            var days = appSettings.GetAdditionalWorkDays();

            var response = new GetAdditionalWorkDaysResponse(days
                .Select(x => new AdditionalDaysModel(
                    x.Key.ToString(WorkFreeDaysService.WorkFreeDayDateFormat, CultureInfo.InvariantCulture),
                    x.Value.Name))
                .ToArray());

            // Nothing here is awaited, so the response is wrapped in an already completed task.
            return Task.FromResult(response);
        }
    }
}
