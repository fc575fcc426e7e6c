/*
 * Holds one category's name, colour, usage percentage and total time as display strings.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeMailTopCategoryModel(string Name, string Color, string UsagePct, string TotalTime);
