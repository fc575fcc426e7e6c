/*
 * Holds one category's name, colour and whole-number usage percentage for an interval.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportIntervalCategory(string Name, string Color, int UsagePct);
