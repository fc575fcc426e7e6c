/*
 * Immutable record of a team's report schedule: selected weekly, monthly or annual reports,
 * recipients, start time and last send times.
 */
namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

using System;

public record LegacyEmailReportWithStateDocument(
    string Id,
    int TeamId,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string Recipients,
    TimeSpan StartTime,
    DateTime WeeklyLastSend,
    DateTime MonthlyLastSend,
    DateTime AnnualLastSend);
