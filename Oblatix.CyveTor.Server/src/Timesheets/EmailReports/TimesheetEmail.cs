/*
 * Named report pairing timesheet parameters with its email delivery settings.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetEmail(
    string Name,
    TimesheetParameters Timesheet,
    TimesheetEmailReportEmail Email
);
