/*
 * Carries, as a positional record, the settings of an emailed timesheet report: covered users,
 * columns, rounding, recipients and sending schedule.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// Record equality compares the array members by reference, not by content.
/// </summary>
public record TimesheetEmailReportModel(
    string Id,
    string Name,
    int? TeamId,
    string[] UserIds,
    string ShowColumns,
    int TotalBy,
    bool IncludeFirstLastOccurrence,
    bool IncludeNotes,
    bool EnableRounding,
    bool NeverRoundToZero,
    bool IncludeNotRounded,
    long RoundAccuracyInSeconds,
    int RoundType,
    string Filter,
    bool OnlyBillable,
    string[] Recipients,
    string DateRange,
    int MailingFrequency,
    int? Month,
    int? Day,
    int[] DaysOfWeek,
    string At,
    string AttachmentType
);
