/*
 * Holds the same rounding fields as TimesheetRounding, but with Type as an optional string.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetRoundingSettings(TimeSpanSeconds Accuracy, string? Type, bool NeverRoundToZero, bool IncludeNotRounded);
