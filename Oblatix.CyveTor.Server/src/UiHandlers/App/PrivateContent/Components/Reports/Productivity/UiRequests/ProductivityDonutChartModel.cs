/*
 * Builds a two-slice donut chart of productive versus unproductive time from user hour groups.
 * Times are summed first. Each slice then gets its share of the combined total and a duration
 * label formatted with the app's display settings.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityDonutChartModel(
	string Title,
	string CenterTitle,
	ProductivityDonutChartValueModel[] Values)
{
	public static ProductivityDonutChartModel? Create(
		IEnumerable<UserHourGroupTime<ProductivityType>> times,
		ITranslation translation,
		IGlobalAppSettingsSnapshot appSettingsSnapshot)
	{
		var decimalSeparator = appSettingsSnapshot.GetDisplayDecimalSeparator();
		var timeSpanFormat = appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();

		// The identity selector keeps both summed times as a tuple.
		var (productiveTime, unproductiveTime) = times.SumProductivityTimes(
			(productive, unproductive) => (productive, unproductive));

		// Returning null when both totals are zero means GetPercentage below never divides by
		// zero.
		if (productiveTime == TimeSpanSeconds.Zero && unproductiveTime == TimeSpanSeconds.Zero)
		{
			return null;
		}

		var total = productiveTime + unproductiveTime;

		// Unrounded share of the combined total, computed on the long values; for example, 5400
		// and 1800 give 75 and 25.
		decimal GetPercentage(TimeSpanSeconds time) =>
			(decimal)(long)time / (decimal)(long)total * 100;

		string GetTextValue(TimeSpanSeconds time)
		{
			var options = new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat, HourAbbreviation: "h");
			return time.ToTimeSpanString(options);
		}

		// The center title rounds the productive share with Math.Round's default to-even midpoint
		// rule, so 62.5 shows as 62%.
		var model = new ProductivityDonutChartModel(
			Title: translation.Translate("productivitySection.totalProductivity"),
			CenterTitle: $"{Math.Round(GetPercentage(productiveTime))}%",
			Values:
			[
				ProductivityDonutChartValueModel.Create(
					ProductivityTypeNames.Get(translation, ProductivityType.Productive),
					GetTextValue(productiveTime),
					GetPercentage(productiveTime)),
				ProductivityDonutChartValueModel.Create(
					ProductivityTypeNames.Get(translation, ProductivityType.Unproductive),
					GetTextValue(unproductiveTime),
					GetPercentage(unproductiveTime))
			]);

		return model;
	}
}
