/*
 * Exports per-user overtime details as a downloadable file, for employer or HR users only. The
 * handler parses the requested file format and asks the overtime service for detail rows filtered
 * by date range, team, users, grouping and weekdays. It then passes those rows, with the export
 * settings, to the file export service, which builds the returned file.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

[UiRequest(UiRequestAccess.EmployerOrHr)]
public record OvertimeExportUserDetailsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int GroupBy,
    string DaysOfWeek,
    string ExportType) : IRequest<FileStreamResult>;

public class OvertimeExportUserDetailsRequestHandler(
    OvertimeService overtimeControllerService,
    GlobalAppSettings appSettings,
    FileDataExportService fileDataExportService,
    IClientContextAccessor clientContextAccessor)
    : IRequestHandler<OvertimeExportUserDetailsRequest, FileStreamResult>
{
    public async Task<FileStreamResult> Handle(OvertimeExportUserDetailsRequest request, CancellationToken cancellationToken)
    {
        // Parsing ignores case; a name that matches no ExportType member makes Enum.Parse throw
        // before any overtime data is read.
        var exportType = Enum.Parse<ExportType>(request.ExportType, ignoreCase: true);

        // The result is passed on without being awaited, so the export service consumes it. The
        // client's current time, cut to a date, is given as the reference day.
        var rows = overtimeControllerService.GetExportTableWithOvertimeDetailsForUsersAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            (GroupByUnit)request.GroupBy,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            clientContextAccessor.Context.Time.ToDateOnly(),
            cancellationToken);

        var exportAppSettings = appSettings
            .GetSnapshot(null, false)
            .GetExportSettings();

        // The await does not resume on the captured context.
        return await fileDataExportService
            .GetExportFileAsync(rows, exportType, exportAppSettings, cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
    }
}
