using System;

namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

/// <param name="OvertimeThreshold">in hours</param>
public record EmailReport(
    string Id,
    EmailReportRecipientType? RecipientType,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string[] Recipients,
    int[] RecipientIds,
    TimeSpan StartTime,
    EmailReportType EmailReportType,
    int OvertimeThreshold
);
