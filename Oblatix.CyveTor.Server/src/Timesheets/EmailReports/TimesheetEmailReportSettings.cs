/*
 * Immutable records describing one scheduled timesheet email report: its identity, which timesheet
 * data to build, its email and schedule settings, and when it was last updated.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetEmailReportSettings(
    string Id,
    string Name,
    TimesheetEmailReportTimesheetSettings Timesheet,
    TimesheetEmailReportEmailSettings Email,
    ScheduleSettings Schedule,
    DateTimeSeconds UpdatedUtcTime);

/// <summary>
/// Date range, grouping, totals and filter are plain strings, so these records do not restrict
/// their values.
/// </summary>
public record TimesheetEmailReportTimesheetSettings(
    TimesheetDataSource[] DataSources,
    string DateRangeType,
    string GroupBy,
    string TotalBy,
    bool IncludeFirstLastOccurrence,
    bool IncludeNotes,
    TimesheetRoundingSettings Rounding,
    string Filter,
    bool OnlyBillable);
