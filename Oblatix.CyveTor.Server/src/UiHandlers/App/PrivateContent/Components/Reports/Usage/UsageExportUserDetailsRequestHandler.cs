/*
 * Builds a downloadable file of users' active time details for a CoreUser UI request. The handler
 * parses the export type text and asks UsageControllerService for an export table filtered by
 * team, users, days and hours and grouped by the requested unit. It passes that table to
 * FileDataExportService, together with export settings from a global settings snapshot, and
 * returns the resulting FileStreamResult unchanged.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

/// <summary>
/// GroupBy arrives as a plain int and ExportType as text; both are converted to enums in Handle.
/// </summary>
[UiRequest(UiRequestAccess.CoreUser)]
public record UsageExportUserDetailsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int GroupBy,
    string DaysOfWeek, string HoursOfDay, string ExportType) : IRequest<FileStreamResult>;

public class UsageExportUserDetailsRequestHandler : IRequestHandler<UsageExportUserDetailsRequest, FileStreamResult>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileDataExportService _fileDataExportService;
    private readonly UsageControllerService _usageControllerService;

    public UsageExportUserDetailsRequestHandler(UsageControllerService usageControllerService,
        GlobalAppSettings appSettings, FileDataExportService fileDataExportService)
    {
        _usageControllerService = usageControllerService;
        _appSettings = appSettings;
        _fileDataExportService = fileDataExportService;
    }

    public async Task<FileStreamResult> Handle(UsageExportUserDetailsRequest request, CancellationToken cancellationToken)
    {
        // Letter case is ignored when matching the export type name, and an unknown name throws
        // ArgumentException before any usage data is requested.
        var exportType = Enum.Parse<ExportType>(request.ExportType, ignoreCase: true);

        // Casting the int GroupBy to GroupByUnit does no range check, so any integer reaches the
        // service as is.
        var exportTable = _usageControllerService.GetExportTableWithActiveTimeDetailsForUsersAsync(
            request.From, request.To, request.TeamId, request.UserIds,
            (GroupByUnit)request.GroupBy, AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            AnalyticsService.ParseHoursOfDays(request.HoursOfDay), cancellationToken);

        // ConfigureAwait(false) lets the continuation run without the captured synchronization
        // context.
        var file = await _fileDataExportService.GetExportFileAsync(exportTable, exportType, _appSettings.GetSnapshot(null, false).GetExportSettings(), cancellationToken)
            .ConfigureAwait(false);

        return file;
    }
}
