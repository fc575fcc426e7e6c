/*
 * Builds the current user's leave chart for one calendar year. Handle works out the year's range
 * and fetches that year's leaves from LeaveControllerService. It keeps only the current user's
 * entries. It then passes them, with the range's work-free and additional work days from a
 * settings snapshot, to GetPersonalLeaveChartResponseFactory. Last, it appends one item per
 * weekend or work-free day, so the chart also marks days that have no leave.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public class GetPersonalLeaveChartRequestHandler(
    LeaveControllerService leaveControllerService,
    IUserAccessor userAccessor,
    GlobalAppSettings appSettings,
    RangeServiceProvider rangeServiceProvider)
    : IRequestHandler<GetPersonalLeaveChartRequest, GetPersonalLeaveChartResponse>
{
    private readonly LeaveControllerService _leaveControllerService = leaveControllerService;
    private readonly IUserAccessor _userAccessor = userAccessor;
    private readonly GlobalAppSettings _appSettings = appSettings;
    private readonly RangeServiceProvider _rangeServiceProvider = rangeServiceProvider;

    public async Task<GetPersonalLeaveChartResponse> Handle(GetPersonalLeaveChartRequest request, CancellationToken cancellationToken)
    {
        var currentUserId = _userAccessor.User.UserId;
        // A Year of 0 means the current UTC year, and both ends are inclusive. For example, Year 0
        // evaluated during UTC year N gives N-01-01 to N-12-31.
        var from = new DateOnly(request.Year == 0 ? DateTime.UtcNow.Year : request.Year, 1, 1);
        var to = new DateOnly(request.Year == 0 ? DateTime.UtcNow.Year : request.Year, 12, 31);
        var rangeService = _rangeServiceProvider.Create();

        var res = await _leaveControllerService.GetLeavesForYearForCurrentUserAsync(request.Year, currentUserId, cancellationToken).ConfigureAwait(false);

        var settings = _appSettings.GetSnapshot();

        // Both dictionaries are trimmed to the inclusive range, so the factory classifies only
        // days inside the chosen year.
        var workFreeDays = settings.GetWorkFreeDays().Where(x => from <= x.Key && x.Key <= to).ToDictionary();
        var additionalWorkDays = settings.GetAdditionalWorkDays().Where(x => from <= x.Key && x.Key <= to).ToDictionary();

        // Filters by user id again, so only entries whose user matches the caller reach the
        // factory.
        var leavesForCurrentUser = res.Where(x => x.User.UserId == currentUserId).ToArray();
        var response = GetPersonalLeaveChartResponseFactory.Create(leavesForCurrentUser, rangeService, from, to, workFreeDays, additionalWorkDays);

        var weekendsAndWorkFreeDays = GetWeekendsAndWorkFreeDaysAsync(from, to);

        // The with expression copies the record with a new Items array: leave items first, then
        // calendar items. A leave date that is also a weekend or work-free day therefore appears
        // in both parts.
        response = response with { Items = response.Items.Concat(weekendsAndWorkFreeDays).ToArray() };

        return response;
    }

    /// <summary>
    /// Lists each weekend or work-free date in the range as a chart item with no leave types and no
    /// approval status. It creates its own range service and reads its own settings snapshot rather
    /// than reusing those from Handle.
    /// </summary>
    private LeaveChartModelItem[] GetWeekendsAndWorkFreeDaysAsync(DateOnly from, DateOnly to)
    {
        var rangeService = _rangeServiceProvider.Create();
        var weekendDays = rangeService.GetWeekendDays(from, to);

        var settings = _appSettings.GetSnapshot();

        var workFreeDays = settings.GetWorkFreeDays().Where(x => from <= x.Key && x.Key <= to).ToDictionary();
        var additionalWorkDays = settings.GetAdditionalWorkDays().Where(x => from <= x.Key && x.Key <= to).ToDictionary();

        // Union removes duplicate dates, so a work-free day that falls on a weekend yields a
        // single item. Its day type is resolved by DayWorkTypeInfoModel.Create from both
        // dictionaries and the weekend flag.
        var weekendsAndWorkFreeDays = weekendDays.Union(workFreeDays.Keys).Select(x => new LeaveChartModelItem(
            x,
            DayWorkTypeInfoViewModel.CreateFromModel(DayWorkTypeInfoModel.Create(x, workFreeDays, additionalWorkDays, x.IsWeekend())),
            null,
            null
            )).ToArray();

        return weekendsAndWorkFreeDays;
    }
}
