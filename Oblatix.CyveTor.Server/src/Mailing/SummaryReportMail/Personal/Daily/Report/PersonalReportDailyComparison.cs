/*
 * Today's and the previous work day's figures for the daily comparison. Either day may be null,
 * and RemotePercentage may be null.
 */
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportDailyComparison(PersonalReportDailyComparisonDay? Today, PersonalReportDailyComparisonDay? PreviousWorkDay);

public record PersonalReportDailyComparisonDay(
TimeSpanSeconds Overtime,
TimeSpanSeconds TimeAtWork,
TimeSpanSeconds ActiveTime,
TimeOnlyMinutes Started,
bool IsStartedLate,
TimeOnlyMinutes Ended,
bool IsEndedEarly,
string MostProductive,
int? RemotePercentage);
