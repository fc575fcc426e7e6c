/*
 * Describes one top category with its name, color, usage percentage, and total time held as text.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportTeamTopCategory
(
    string Name,
    string Color,
    int UsagePct,
    string TotalTime
);
