/*
 * Handles the attendance report request. It parses the hour and weekday filters and builds a
 * timeline filter for the chosen team and users. It then runs the grouped day-work summary query,
 * but only up to today when the range spans today. The result is combined with leave data and the
 * full range's work days to build per-group items. A header totals those items, and both are
 * mapped into the response.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public class GetAttendanceReportsRequestHandler(
   IUserAccessor _userAccessor,
   RangeServiceProvider _rangeServiceProvider,
   TimelineFilterFactory _timelineFilterFactory,
   GroupDayWorkSummaryReport _groupDayWorkSummaryReport,
   LeaveControllerService _leaveControllerService,
   IClientContextAccessor _clientContextAccessor
)
   : IRequestHandler<
      GetAttendanceReportsRequest,
      GetAttendanceReportResponse
   >
{
   public async Task<GetAttendanceReportResponse> Handle(
      GetAttendanceReportsRequest request,
      CancellationToken cancellationToken
   )
   {
      var hoursOfDay = AnalyticsService
         .ParseHoursOfDays( request.HoursOfDay );

      var daysOfWeek = AnalyticsService.ParseDaysOfWeek(
         request.DaysOfWeek
      );

      // A missing group-by becomes the default value of GroupByUnit.
      var groupBy = ( ( GroupByUnit? )request.GroupBy ).GetValueOrDefault();

      // The filter is built for the ViewTimelines operation from the requested team and user ids.
      var timelineFilter = await _timelineFilterFactory.CreateAsync(
         Operation.ViewTimelines,
         TimelineFilterUiFactory.CreateTimelineFilters(
            request.TeamId,
            request.UserIds
         ),
         cancellationToken: cancellationToken
      );

      // Work days cover the whole requested range, not the range clipped to today.
      var workDays = _rangeServiceProvider
         .Create()
         .GetWorkDays( request.From, request.To );

      // Today comes from the client context's time. The checks below are strict, so if today
      // equals From or To, or the range is wholly past or future, the query runs to request.To.
      // For a range of 1–31 March with today on the 15th, it runs to the 15th.
      var today = _clientContextAccessor
         .Context.Time.ToDateOnly();

      // If "today" lies inside the report range, only query data up to today.
      var queryTo = request.From < today &&
                    today < request.To
         ? today
         : request.To;

      // A null weekday filter stays null, and otherwise it becomes a set.
      var queryObject = new GroupDayWorkSummaryQuery(
         request.From,
         queryTo,
         timelineFilter,
         groupBy,
         daysOfWeek?.ToHashSet(),
         hoursOfDay,
         request.TeamId
      );

      var result = await _groupDayWorkSummaryReport
         .GetAsync( queryObject, cancellationToken );

      // Item building gets the full From/To, today, the current user's id, the leave service and
      // the work days, not the clipped queryTo.
      var reportItems = await AttendanceItem.CreateFromResult(
         request.From,
         request.To,
         request.TeamId,
         today,
         request.UserIds,
         _userAccessor.User.UserId,
         groupBy,
         _leaveControllerService,
         workDays,
         result,
         cancellationToken
      ).ConfigureAwait( false );

      // The header aggregates its totals from the built report items.
      var attendanceReportHeader = new AttendanceHeader( reportItems );

      // Each item is mapped one to one into a view row, and the header totals are copied field by
      // field.
      return new GetAttendanceReportResponse(
         reportItems
            .Select( x => new AttendanceReportItemModel(
               x.GroupId,
               x.GroupName,
               x.ActiveWorkdayCount,
               x.AbsentWorkdayCount,
               x.ActiveWorkFreeDayCount,
               x.LeaveWorkdaysCount,
               x.TotalWorkdayCount
            ) )
            .ToArray(),
         new AttendanceReportHeaderModel(
            attendanceReportHeader.TotalWorkdays,
            attendanceReportHeader.TotalActiveWorkdays,
            attendanceReportHeader.TotalAbsentWorkdays,
            attendanceReportHeader.TotalActiveWorkFreeDays,
            attendanceReportHeader.TotalLeaveDays,
            attendanceReportHeader.PercentWorkdaysWorked
         )
      );
   }
}
