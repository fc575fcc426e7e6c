/*
 * Builds the attendance details report for the UI. The handler passes the attendance service the
 * request's date range, team, users and grouping, the parsed day and hour filters, and the
 * client's current date. It then maps the returned header, items and legend into UI model records.
 * The legend's leave-type totals and remaining annual leave are carried over only when present,
 * and are null otherwise.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record GetAttendanceDetailsReportResponse(
    AttendanceDetailsReportHeaderModel Header,
    AttendanceDetailsItemModel[] Items,
    AttendanceLegendModel Legend);

public class GetAttendanceDetailsReportRequestHandler : IRequestHandler<GetAttendanceDetailsReportRequest, GetAttendanceDetailsReportResponse>
{
    private readonly AttendanceService _attendanceControllerService;
    private readonly IUserAccessor _userAccessor;
    private readonly IClientContextAccessor _clientContextAccessor;

    public GetAttendanceDetailsReportRequestHandler(AttendanceService attendanceControllerService, IUserAccessor userAccessor, IClientContextAccessor clientContextAccessor)
    {
        _attendanceControllerService = attendanceControllerService;
        _userAccessor = userAccessor;
        _clientContextAccessor = clientContextAccessor;
    }

    public async Task<GetAttendanceDetailsReportResponse> Handle(GetAttendanceDetailsReportRequest request, CancellationToken cancellationToken)
    {
        // A missing GroupBy falls back to default(GroupByUnit). Single() throws unless the service
        // returns exactly one entry, whose Value holds the report. "Today" comes from the client
        // context's time cut to a date.
        var result = (await _attendanceControllerService.GetAttendanceAndLeaveDetailsAsync(request.From, request.To,
            request.TeamId, request.UserIds, request.GroupBy.HasValue ? (GroupByUnit)request.GroupBy.Value : default,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            AnalyticsService.ParseHoursOfDays(request.HoursOfDay), request.AttendanceFilter, request.SingleUserDetails,
            _clientContextAccessor.Context.Time.ToDateOnly(), false,
            _userAccessor.User.UserId, cancellationToken)).Single().Value;

        AttendanceDetailsReportHeaderModel header = AttendanceDetailsReportHeaderModel.CreateFromModel(result.Header);
        AttendanceDetailsItemModel[] items = result.Items.Select(AttendanceDetailsItemModel.CreateFromModel).ToArray();
        // The null-conditional Select keeps types null, instead of an empty array, when the legend
        // has no leave types.
        AttendanceLeaveTypeTotalWorkDaysModel[]? types = result.Legend.Types
            ?.Select(x => new AttendanceLeaveTypeTotalWorkDaysModel(AttendanceLeaveTypeModel.CreteFromModel(x.Type), x.TotalWorkDays)).ToArray();
        // Legend counts are copied unchanged. Remaining annual leave is mapped only when it is
        // present, so CreateFromModel never receives null.
        return new GetAttendanceDetailsReportResponse(header, items,
            new AttendanceLegendModel(
                types,
                result.Legend.ActiveDaysCount, result.Legend.AbsentDaysCount, result.Legend.WeekendsCount,
                result.Legend.WorkFreeDaysCount,
                result.Legend.AnnualLeaveRemaining == null
                    ? null
                    : AttendanceYearAnnualLeaveRemainingModel.CreateFromModel(result.Legend.AnnualLeaveRemaining)));
    }
}
