/*
 * Email delivery: recipient addresses plus attachment export type as an enum.
 */
using ExportType = Oblatix.CyveTor.Shared.DataExport.ExportType;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetEmailReportEmail(string[] Recipients, ExportType AttachmentType);
