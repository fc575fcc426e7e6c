/*
 * Carries a user's display name, actual and expected work time, and their difference.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportUserWorkTimeViolations(
    string DisplayName,
    TimeSpanSeconds ActualWorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds Difference);
