/*
 * Serves overtime detail rows for a UI request. It passes the period, team, users and weekday
 * filter to OvertimeService, takes the single group returned and maps each entry into an
 * OvertimeDetailsItem. The client context supplies today's date. The service is always called with
 * the default grouping unit, and the request's GroupBy only decides whether leave types are
 * included.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.CyveTor.Shared.Helpers;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

public class OvertimeDetailsRequestHandler : IRequestHandler<OvertimeDetailsRequest, OvertimeDetailsResponse>
{
    private readonly OvertimeService _overtimeControllerService;
    private readonly IClientContextAccessor _clientContextAccessor;

    public OvertimeDetailsRequestHandler(OvertimeService overtimeControllerService, IClientContextAccessor clientContextAccessor)
    {
        _overtimeControllerService = overtimeControllerService;
        _clientContextAccessor = clientContextAccessor;
    }

    public async Task<OvertimeDetailsResponse> Handle(OvertimeDetailsRequest request, CancellationToken cancellationToken)
    {
        // The weekday string is parsed before the call, and the client's current time is cut to a
        // DateOnly for the service's notion of today.
        var detailGroups = await _overtimeControllerService.GetOvertimeDetailsAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            default(GroupByUnit),
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            _clientContextAccessor.Context.Time.ToDateOnly(),
            IncludeLeaveHelper.ShouldIncludeLeaveType((GroupByUnit?)request.GroupBy),
            cancellationToken);

        // SingleOrDefault throws InvalidOperationException if the service returns more than one
        // group, so the default grouping unit must yield one group.
        var details = detailGroups.SingleOrDefault().Value;

        // Day type and leave type are converted to view models. The time values are copied through
        // unchanged, and ToArray materializes the rows before the response is built.
        var result = details.Select(x => new OvertimeDetailsItem(
            x.Date,
            new DayWorkTypeInfoViewModel(x.DayType.Type.ToDayWorkTypeModel(), x.DayType.Name),
            LeaveTypeWithTranslatedName.Create(x.LeaveType),
            x.StartTime,
            x.EndTime,
            x.WorkTime,
            x.ExpectedWorkTime,
            x.Overtime)).ToArray();

        return new OvertimeDetailsResponse(result);
    }
}
