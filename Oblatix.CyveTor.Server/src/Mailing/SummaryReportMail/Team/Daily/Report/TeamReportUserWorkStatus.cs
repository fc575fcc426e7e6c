/*
 * Gives one user's daily work status: the leave type and whether data is missing.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportUserWorkStatus
(
    string DisplayName,
    LeaveType Leave,
    bool MissingData
);
