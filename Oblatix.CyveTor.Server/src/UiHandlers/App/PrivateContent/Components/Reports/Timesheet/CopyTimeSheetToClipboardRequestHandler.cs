/*
 * Builds the clipboard text for a timesheet report from a CopyTimeSheetToClipboardRequest. The
 * handler turns the request's numeric and comma-separated fields into enums and builds translated
 * columns. It packs those, together with global settings, into GenerateTimesheetParameters and
 * gets a tree builder from TimesheetReportGenerator. It flattens that tree into cells with
 * TimeSheetToText, then formats them with TsvPlainTextDataExporter. When the tree is empty, the
 * response carries null instead of text.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport.PlainText;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

public class CopyTimeSheetToClipboardRequestHandler : IRequestHandler<CopyTimeSheetToClipboardRequest, CopyTimeSheetToClipboardResponse>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserAccessor _userAccessor;
    private readonly TranslationCache _translationCache;
    private readonly TimesheetReportGenerator _timesheetReportGenerator;

    public CopyTimeSheetToClipboardRequestHandler(
        GlobalAppSettings globalAppSettings,
        IUserAccessor userAccessor,
        TranslationCache translationCache,
        TimesheetReportGenerator timesheetReportGenerator)
    {
        _globalAppSettings = globalAppSettings;
        _userAccessor = userAccessor;
        _translationCache = translationCache;
        _timesheetReportGenerator = timesheetReportGenerator;
    }

    public async Task<CopyTimeSheetToClipboardResponse> Handle(CopyTimeSheetToClipboardRequest request, CancellationToken cancellationToken)
    {
        // One snapshot supplies the day start shift, first day of week, decimal separator and time
        // span format, so these values stay consistent within this request.
        var globalAppSettings = _globalAppSettings.GetSnapshot();

        // These casts are unchecked, so an integer with no matching enum member passes through
        // unchanged rather than failing here.
        var roundingType = (RoundingOption)request.RoundType;
        var totalByColumn = (TotalType)request.TotalBy;
        // Each comma-separated name is trimmed and parsed ignoring case, and the array keeps the
        // names' order. An unknown name or an empty entry, such as the one from a trailing comma,
        // makes Enum.Parse throw.
        var groupByIds = request.GroupBy.Split(',', StringSplitOptions.TrimEntries)
            .Select(e => Enum.Parse<ColumnType>(e, true))
            .ToArray();

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        var columns = ColumnOptions.GetColumns(translation, groupByIds);

        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(request.TeamId, request.UserIds, _userAccessor);

        // A rounding object exists only when EnableRounding is set. Otherwise Rounding is null,
        // and the accuracy, type, never-round-to-zero and not-rounded flags are all ignored.
        var timesheetParameters = new GenerateTimesheetParameters(
            dataSources,
            columns,
            totalByColumn,
            request.IncludeFirstLastOccurence,
            request.IncludeNotes,
            request.EnableRounding
                ? new TimesheetRounding(new TimeSpanSeconds(request.RoundAccuracyInSeconds), roundingType,
                    request.NeverRoundToZero, request.IncludeNotRounded)
                : null,
            request.Filter,
            request.OnlyBillable,
            request.From,
            request.To,
            globalAppSettings.GetDayStartShift(),
            globalAppSettings.GetGeneralFirstDayOfWeek(),
            globalAppSettings.GetDisplayDecimalSeparator(),
            globalAppSettings.GetDisplayStatisticsTimeSpanFormat());

        // Because Rounding is null when rounding is disabled, IncludeNotRounded has effect only
        // together with EnableRounding.
        var includeNotRounded = timesheetParameters.Rounding?.IncludeNotRounded ?? false;
        // This generator is created before the tree because it is passed into the tree builder,
        // and it later supplies the totals header names.
        var totalsColumnGenerator = new TotalsColumnGenerator(
            globalAppSettings.GetGeneralFirstDayOfWeek(),
            timesheetParameters.TotalBy,
            includeNotRounded, timesheetParameters.From,
            timesheetParameters.To);

        var treeBuilder = await _timesheetReportGenerator.GetTimesheetTreeBuilderAsync(timesheetParameters, totalsColumnGenerator, cancellationToken);
        var tagNodes = treeBuilder.GetTreeList(false, false, translation);
        // An empty tree yields a null text instead of a table that holds only headers.
        if (tagNodes.Count == 0)
        {
            return new CopyTimeSheetToClipboardResponse(null);
        }

        // The totals section is requested unless TotalBy is NoTotal. The translated labels name
        // the occurrence, notes, total and not-rounded parts of the output.
        var cells = TimeSheetToText.GetClipboardText(tagNodes,
            treeBuilder.GetColumnNames(),
            totalsColumnGenerator.GetTotalsHeaderNames(translation),
            totalByColumn != TotalType.NoTotal,
            timesheetParameters.IncludeFirstLastOccurence,
            timesheetParameters.IncludeNotes,
            includeNotRounded,
            timesheetParameters.DecimalSeparator,
            null,
            timesheetParameters.TimeSpanFormat,
            Array.Empty<int>(),
            false,
            translation.Mapper["timesheet.firstOccurrence"],
            translation.Mapper["timesheet.lastOccurrence"],
            translation.Mapper["notes"],
            translation.Mapper["total"],
            translation.Mapper["timesheet.notRounded"]);
        // The export settings come from a fresh settings snapshot, taken separately from the one
        // read at the start.
        var text = TsvPlainTextDataExporter.Format(
            cells, 
            _globalAppSettings.GetSnapshot().GetExportSettings());

        return new CopyTimeSheetToClipboardResponse(text);
    }
}
