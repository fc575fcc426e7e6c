/*
 * Holds one leave entry for the mail: its name, description and colour string.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeMailUserOnLeaveModel(string LeaveName, string Description, string LeaveTypeColor);
