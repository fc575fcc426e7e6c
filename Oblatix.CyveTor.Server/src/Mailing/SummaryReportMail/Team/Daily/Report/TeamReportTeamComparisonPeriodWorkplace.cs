/*
 * Holds whole-number office and remote percentages for a team comparison period.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportTeamComparisonPeriodWorkplace(int OfficePct, int RemotePct);
