/*
 * Turns weekly and monthly overtime balances and total hours into display strings, each rounded to
 * two decimal hours with an "h" suffix, and passes the overtime flag through unchanged.
 */
using System;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyOvertimeBalanceAndTotalHoursModel(string WeeklyOvertimeBalance, string MonthlyOvertimeBalance, string WeeklyTotalHours, string MonthlyTotalHours, bool IsOverTimeDefined)
{
    public static PersonalReportDailyOvertimeBalanceAndTotalHoursModel Create(PersonalReportDayOvertimeBalanceAndTotalHours data)
    {
        return new PersonalReportDailyOvertimeBalanceAndTotalHoursModel
        (
            Math.Round(data.WeeklyOvertimeBalance.TotalHours, 2) + "h",
            Math.Round(data.MonthlyOvertimeBalance.TotalHours, 2) + "h",
            Math.Round(data.WeeklyTotalHours.TotalHours, 2) + "h",
            Math.Round(data.MonthlyTotalHours.TotalHours, 2) + "h",
            data.IsOverTimeDefined
        );
    }
}
