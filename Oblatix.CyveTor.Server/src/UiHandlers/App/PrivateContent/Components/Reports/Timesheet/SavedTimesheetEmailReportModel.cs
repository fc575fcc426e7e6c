/*
 * Turns stored email report settings into a flat UI model. Enum names become ints, rounding is
 * reduced to plain flags and numbers, data sources become a team id and user strings, and the
 * schedule time becomes a string.
 */
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

public record SavedTimesheetEmailReportModel(
	string Id,
	string Name,
	int? TeamId,
	string[] UserIds,
	string ShowColumns,
	int TotalBy,
	bool IncludeFirstLastOccurrence,
	bool IncludeNotes,
	bool EnableRounding,
	bool NeverRoundToZero,
	bool IncludeNotRounded,
	long RoundAccuracyInSeconds,
	int RoundType,
	string Filter,
	bool OnlyBillable,
	string[] Recipients,
	string DateRange,
	int MailingFrequency,
	int? Month,
	int? Day,
	int[] DaysOfWeek,
	string At,
	string AttachmentType)
{
	/// <summary>
	/// Create is used to map each configured email report for the saved timesheet response.
	/// </summary>
	public static SavedTimesheetEmailReportModel Create(TimesheetEmailReportSettings settings)
	{
		// The enum names are parsed ignoring case, and an unknown name throws. SingleOrDefault
		// throws if more than one data source has a team id. User 5 in environment 2 becomes
		// "5;2". With no rounding set, EnableRounding is false, the accuracy is 0 and the type is
		// parsed from "nearest".
		return new SavedTimesheetEmailReportModel(
			settings.Id,
			settings.Name,
			settings.Timesheet.DataSources?.SingleOrDefault(ds => ds.TeamId.HasValue)?.TeamId,
			settings.Timesheet.DataSources?.Where(ds => ds.UserId.HasValue).Select(ds => $"{ds.UserId};{ds.EnvironmentId}").ToArray(),
			settings.Timesheet.GroupBy,
			(int)Enum.Parse<TotalType>(settings.Timesheet.TotalBy, ignoreCase: true),
			settings.Timesheet.IncludeFirstLastOccurrence,
			settings.Timesheet.IncludeNotes,
			EnableRounding: settings.Timesheet.Rounding != null,
			NeverRoundToZero: settings.Timesheet.Rounding?.NeverRoundToZero ?? false,
			IncludeNotRounded: settings.Timesheet.Rounding?.IncludeNotRounded ?? false,
			RoundAccuracyInSeconds: (int?)settings.Timesheet.Rounding?.Accuracy ?? 0,
			(int)Enum.Parse<RoundingOption>(settings.Timesheet.Rounding?.Type ?? "nearest", ignoreCase: true),
			settings.Timesheet.Filter,
			settings.Timesheet.OnlyBillable,
			settings.Email.Recipients,
			settings.Timesheet.DateRangeType,
			(int)Enum.Parse<ScheduleFrequency>(settings.Schedule.Frequency, ignoreCase: true),
			settings.Schedule.Month,
			settings.Schedule.Day,
			settings.Schedule.DaysOfWeek,
			TimeOnlyMinutesJson.Serialize((TimeOnlySeconds)settings.Schedule.TimeOfDay),
			settings.Email.AttachmentType);
	}
}
