/*
 * Holds a display name and a days text, both as ready-formatted strings.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeMailMissingDataModel(string DisplayName, string Days);
