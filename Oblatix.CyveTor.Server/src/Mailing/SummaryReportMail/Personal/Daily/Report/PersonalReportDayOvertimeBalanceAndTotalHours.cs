/*
 * Holds the weekly and monthly overtime balances and total hours for the personal daily report,
 * plus whether overtime is defined.
 */
using Oblatix.CyveTor.Shared.Time;


namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;


public record PersonalReportDayOvertimeBalanceAndTotalHours(
  TimeSpanSeconds WeeklyOvertimeBalance,
  TimeSpanSeconds MonthlyOvertimeBalance,
  TimeSpanSeconds WeeklyTotalHours,
  TimeSpanSeconds MonthlyTotalHours,
  bool IsOverTimeDefined);
