/*
 * Per-report state: identifier plus optional last scheduled and sent UTC times.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetEmailReportingState(string Id, DateTimeSeconds? LastReportScheduledUtcTime = null, DateTimeSeconds? LastReportSentUtcTime = null);
