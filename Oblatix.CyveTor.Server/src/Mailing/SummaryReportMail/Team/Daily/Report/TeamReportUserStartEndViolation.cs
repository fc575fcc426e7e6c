/*
 * Records a user's start or end time breach; LateArrival and EarlyLeave are each nullable, so
 * either may be absent.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportUserStartEndViolation
(
    string DisplayName,
    TimeOnlyMinutes? LateArrival,
    TimeOnlyMinutes? EarlyLeave
);
