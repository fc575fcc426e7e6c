/*
 * Carries only a user's display name for the team efficiency listing.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportUserEfficiency
(
    string UserDisplayName
);
