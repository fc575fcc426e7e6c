/*
 * Carries the settings of one emailed timesheet report: data sources, date range, grouping,
 * totals, rounding, filter and billable-only choice.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetParameters(
	TimesheetDataSource[] DataSources,
	TimesheetDateRangeType DateRangeType,
	ColumnOption[] GroupBy,
	TotalType TotalBy,
	bool IncludeFirstLastOccurence,
	bool IncludeNotes,
	TimesheetRounding Rounding,
	string? Filter,
	bool OnlyBillable);
