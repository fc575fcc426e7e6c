/*
 * Serves an attendance export request. It parses the requested file format and asks
 * AttendanceService for an export table filtered by dates, team, users, grouping, weekdays, hours
 * and attendance filter. It then hands that table, with the current export settings, to
 * FileDataExportService and returns the file that service builds. The client's local date and the
 * signed-in user's id are passed along with the filters.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public class AttendanceExportUserDetailsRequestHandler : IRequestHandler<AttendanceExportUserDetailsRequest, FileStreamResult>
{
    private readonly AttendanceService _attendanceControllerService;
    private readonly GlobalAppSettings _appSettings;
    private readonly FileDataExportService _fileDataExportService;
    private readonly IUserAccessor _userAccessor;
    private readonly IClientContextAccessor _clientContextAccessor;

    public AttendanceExportUserDetailsRequestHandler(
        AttendanceService attendanceControllerService, 
        GlobalAppSettings appSettings,
        FileDataExportService fileDataExportService,
        IUserAccessor userAccessor,
        IClientContextAccessor clientContextAccessor)
    {
        _attendanceControllerService = attendanceControllerService;
        _appSettings = appSettings;
        _fileDataExportService = fileDataExportService;
        _userAccessor = userAccessor;
        _clientContextAccessor = clientContextAccessor;
    }

    public async Task<FileStreamResult> Handle(AttendanceExportUserDetailsRequest request, CancellationToken cancellationToken)
    {
        // Enum.Parse throws on a name that ExportType does not define. Because this runs first, a
        // bad format fails before any attendance data is queried.
        var exportType = Enum.Parse<ExportType>(request.ExportType, ignoreCase: true);

        // GroupBy is cast to GroupByUnit without a range check, so an undefined number still
        // casts. The returned value is handed on to the export service without being awaited here.
        var data = _attendanceControllerService.GetExportTableWithOvertimeDetailsForUsersAsync(
            request.From, 
            request.To, 
            request.TeamId,
            request.UserIds,
            (GroupByUnit)request.GroupBy,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            AnalyticsService.ParseHoursOfDays(request.HoursOfDay),
            request.AttendanceFilter,
            _clientContextAccessor.Context.Time.ToDateOnly(),
            _userAccessor.User.UserId,
            cancellationToken);

        // Export settings are read from a fresh settings snapshot on each call, so changed
        // settings apply to the next export.
        var fileStreamResult = await _fileDataExportService.GetExportFileAsync(
                data, 
                exportType, 
                _appSettings.GetSnapshot().GetExportSettings(), 
                cancellationToken)
            .ConfigureAwait(false);

        return fileStreamResult;
    }
}
