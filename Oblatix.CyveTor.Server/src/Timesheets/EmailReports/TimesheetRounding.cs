/*
 * Carries a rounding accuracy, a RoundingOption type, a never-round-to-zero flag and an
 * include-unrounded flag.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetRounding(TimeSpanSeconds Accuracy, RoundingOption Type, bool NeverRoundToZero, bool IncludeNotRounded);
