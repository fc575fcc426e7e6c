/*
 * Holds the untagged time for the personal daily report, which may be null.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
public record PersonalReportUntaggedTime(
  TimeSpanSeconds? Time);
