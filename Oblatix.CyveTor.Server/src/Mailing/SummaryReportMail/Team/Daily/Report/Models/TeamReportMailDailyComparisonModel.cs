/*
 * Builds the view model for the day-over-day comparison block of the daily team report mail. It
 * translates the section titles and converts today's and the previous work day's figures into mail
 * models through TeamReportDailyDayComparisonMailModel.Create. It pairs each metric with a result
 * from MailValuesComparisonHelper.CompareValues. The previous work day may be absent, so every
 * read of it is null-conditional.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportMailDailyComparisonModel(
	string OvertimeTitle,
	string TotalHoursTitle,
	string ActiveAwayTitle,
	string ProductivityTitle,
	string WorkplaceTitle,
	bool IsProductivityDefined,
	bool IsWorkplaceDefined,
	bool IsExpectedWorkTimeDefined,
	TeamReportDailyDayComparisonMailModel Today,
	TeamReportDailyDayComparisonMailModel PreviousWorkDay,
	ComparisonResult CurrentOvertimeComparison,
	ComparisonResult CurrentTotalHoursComparison,
	ComparisonResult CurrentActivePercentageComparison,
	ComparisonResult CurrentProductivePercentageComparison,
	ComparisonResult CurrentWorkPlaceComparison)
{
	public static TeamReportMailDailyComparisonModel Create(
		TeamReportTeamDailyComparison dayComparison,
		IGlobalAppSettingsSnapshot snapshot,
		bool isWorkplaceDefined,
		bool isProductivityDefined,
		ITranslation translation)
	{
		// Each title comes from a fixed translation key, so renaming a key in the translation
		// resources has to be matched here.
		var overtimeTitle = translation.Translate("summaryReportMail.overtime");
		var totalHoursTitle = translation.Translate("summaryReportMail.totalHours");
		var activeAwayTitle = translation.Translate("summaryReportMail.activeAway");
		var productivityTitle = translation.Translate("summaryReportMail.productivity");
		var workplaceTitle = translation.Translate("summaryReportMail.workplace");

		return new TeamReportMailDailyComparisonModel(
			overtimeTitle,
			totalHoursTitle,
			activeAwayTitle,
			productivityTitle,
			workplaceTitle,
			isProductivityDefined,
			isWorkplaceDefined,
			dayComparison.Today.IsExpectedWorkTimeDefined &&
			dayComparison.PreviousWorkDay?.IsExpectedWorkTimeDefined == true,
			TeamReportDailyDayComparisonMailModel.Create(dayComparison.Today, snapshot, translation),
			TeamReportDailyDayComparisonMailModel.Create(dayComparison.PreviousWorkDay, snapshot, translation),
			MailValuesComparisonHelper.CompareValues(dayComparison.Today.Overtime, dayComparison.PreviousWorkDay?.Overtime),
			MailValuesComparisonHelper.CompareValues(dayComparison.Today.WorkTime, dayComparison.PreviousWorkDay?.WorkTime),
			MailValuesComparisonHelper.CompareValues(dayComparison.Today.ActivePct, dayComparison.PreviousWorkDay?.ActivePct),
			MailValuesComparisonHelper.CompareValues(dayComparison.Today.ProductivityPct, dayComparison.PreviousWorkDay?.ProductivityPct),
			MailValuesComparisonHelper.CompareValues(
				dayComparison.Today.Workplace?.RemotePct,
				dayComparison.PreviousWorkDay?.Workplace?.RemotePct));
	}
}
