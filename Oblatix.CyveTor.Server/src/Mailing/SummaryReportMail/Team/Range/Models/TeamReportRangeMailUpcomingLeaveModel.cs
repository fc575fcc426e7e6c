/*
 * Carries one upcoming leave row's display values for the team range mail.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeMailUpcomingLeaveModel(string DisplayName,
    string FromTo,
    string LeaveTypeName,
    string LeaveTypeColor);
