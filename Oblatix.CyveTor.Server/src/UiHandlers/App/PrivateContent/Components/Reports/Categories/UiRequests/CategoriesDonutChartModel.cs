/*
 * Builds donut chart data for the categories. Times are summed per category in display order, and
 * each category then gets a formatted time label and its percentage of the overall total. Returns
 * null when there is no time to chart.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesDonutChartModel(
	string Title,
	CategoriesDonutChartValueModel[] Values
)
{
	public static CategoriesDonutChartModel? Create(
		IEnumerable<UserHourGroupTime<int>> times,
		IReadOnlyList<CategoryModel> categories,
		int[] categoryDisplayOrder,
		ITranslation translation,
		string decimalSeparator,
		TimeSpanFormat timeSpanFormat
	)
	{
		// Each entry of categoryDisplayOrder is an index into categories, not a category id.
		var displayCategories = categoryDisplayOrder
			.Select(i => categories[i])
			.ToArray();

		var totalTimes = times
			.SumCategoryTimes(
				displayCategories
					.Select(c => c.Id)
					.ToArray(),
				categoryTimes =>
					categoryTimes.ToArray()
			);

		// This early return also keeps the percentage division below from dividing by a zero
		// total.
		if (totalTimes.All(t => t == TimeSpanSeconds.Zero)) return null;

		var totalTime = totalTimes.Sum();

		// The long values are divided as decimals, so 900 out of 3600 gives 25 rather than
		// truncating to 0.
		decimal CalculateValue(TimeSpanSeconds time)
			=> (decimal)(long)time / (long)totalTime * 100;

		string CalculateLabel(TimeSpanSeconds time)
			=> time.ToTimeSpanString(
				new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)
			);

		return new(
			translation.Translate("categories.title"),

			displayCategories
				.Select((category, i) =>
					CategoriesDonutChartValueModel.Create(
						category,
						CalculateLabel(totalTimes[i]),
						CalculateValue(totalTimes[i])
					)
				)
				.ToArray()
		);
	}
}
