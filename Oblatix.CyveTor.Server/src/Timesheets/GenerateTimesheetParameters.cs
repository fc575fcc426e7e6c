/*
 * Carries every input for one timesheet report: what data to read, how to group, total and round
 * it, which dates to cover, and how to format times and decimals.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets;

/// <summary>
/// From and To bound the report and are also passed to the totals column generator.
/// </summary>
public record GenerateTimesheetParameters(
    TimesheetDataSource[] DataSources,
    ColumnOption[] GroupBy,
    TotalType TotalBy,
    bool IncludeFirstLastOccurence,
    bool IncludeNotes,
    TimesheetRounding Rounding,
    string? Filter,
    bool OnlyBillable,
    DateOnly From,
    DateOnly To,
    DayStartShift DayStartShift,
    DayOfWeek GeneralFirstDayOfWeek,
    string? DecimalSeparator,
    TimeSpanFormat TimeSpanFormat);
