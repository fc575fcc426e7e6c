/*
 * Exports start/end details for chosen users as a downloadable file. The handler parses the
 * requested export type, asks StartEndService for rows covering the date range, team, users,
 * grouping and days of week, then passes those rows to FileDataExportService. That service builds
 * the FileStreamResult from the current export settings.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

[UiRequest(UiRequestAccess.User)]
public record StartEndExportUserDetailsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int GroupBy,
    string DaysOfWeek,
    string ExportType) : IRequest<FileStreamResult>;

public class StartEndExportUserDetailsRequestHandler : IRequestHandler<StartEndExportUserDetailsRequest, FileStreamResult>
{
    private readonly StartEndService _startEndControllerService;
    private readonly GlobalAppSettings _appSettings;
    private readonly FileDataExportService _fileDataExportService;

    public StartEndExportUserDetailsRequestHandler(
        StartEndService startEndControllerService,
        GlobalAppSettings appSettings,
        FileDataExportService fileDataExportService)
    {
        _startEndControllerService = startEndControllerService;
        _appSettings = appSettings;
        _fileDataExportService = fileDataExportService;
    }

    public async Task<FileStreamResult> Handle(
        StartEndExportUserDetailsRequest request,
        CancellationToken cancellationToken)
    {
        // Parsing ignores case. A name that matches no ExportType throws, so the request fails
        // before any rows are built.
        var exportType = Enum.Parse<ExportType>(request.ExportType, true);

        // GroupBy arrives as a plain int and is cast to GroupByUnit. The cast does not check that
        // the value is a defined member.
        var rows = _startEndControllerService.GetExportTableWithDetailsForUsersAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            (Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupByUnit)request.GroupBy,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            cancellationToken);

        // Export settings come from a fresh snapshot of the app settings on each request, so
        // changed settings apply to the next export.
        var result = await _fileDataExportService.GetExportFileAsync(
            rows,
            exportType,
            _appSettings.GetSnapshot().GetExportSettings(),
            cancellationToken).ConfigureAwait(false);

        return result;
    }
}
