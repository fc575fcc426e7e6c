/*
 * Builds a flat, immutable view of a saved timesheet's report settings from the shared timesheet
 * entity. The static factory fills every positional parameter from the matching entity property.
 * Only the Timestamp is changed on the way, turned into text.
 */
using System;
using Oblatix.CyveTor.Shared.Timesheets;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

using Shared = Oblatix.CyveTor.Shared;
/// <summary>
/// As a positional record, two models are equal when all parameters match, but DataFromIds is
/// compared as an array reference, not by its contents.
/// </summary>
public record SavedTimesheetModel(
	int TimesheetId,
	int OwnerId,
	string? Timestamp,
	DateTime UpdatedUtcTime,
	string From,
	string To,
	string Name,
	string? NameTranslationKey,
	int UserType,
	int DataFrom,
	string?[]? DataFromIds,
	string? SourceName,
	int TotalBy,
	string GroupBy,
	bool IncludeFirstLastOccurrence,
	bool IncludeNotes,
	bool EnableRounding,
	bool NeverRoundToZero,
	bool IncludeNotRounded,
	int RoundAccuracy,
	int RoundType,
	string? Filter,
	bool OnlyBillable,
	int DateRangeType,
	bool HideZeroResultColumns,
	bool UseDecimalFormat)
{
	/// <summary>
	/// Arguments are matched by position only. Many neighbours share a type (int or bool), so
	/// swapping two of them would still compile but would move settings into the wrong fields.
	/// </summary>
	public static SavedTimesheetModel Create(Shared.Timesheets.Timesheet timesheet)
	{
		return new SavedTimesheetModel(
			timesheet.TimesheetId,
			timesheet.OwnerId,
			timesheet.Timestamp.ToString(),
			timesheet.UpdatedUtcTime,
			timesheet.From,
			timesheet.To,
			timesheet.Name,
			timesheet.NameTranslationKey,
			timesheet.UserType,
			timesheet.DataFrom,
			timesheet.DataFromIds,
			timesheet.SourceName,
			timesheet.TotalBy,
			timesheet.GroupBy,
			timesheet.IncludeFirstLastOccurrence,
			timesheet.IncludeNotes,
			timesheet.EnableRounding,
			timesheet.NeverRoundToZero,
			timesheet.IncludeNotRounded,
			timesheet.RoundAccuracy,
			timesheet.RoundType,
			timesheet.Filter,
			timesheet.OnlyBillable,
			timesheet.DateRangeType,
			timesheet.HideZeroResultColumns,
			timesheet.UseDecimalFormat
		);
	}
}
