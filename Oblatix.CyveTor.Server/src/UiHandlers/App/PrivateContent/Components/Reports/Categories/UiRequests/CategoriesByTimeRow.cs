/*
 * Holds one report row: a date, the hours for each category converted from the time spans, and the
 * sum of all of them.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesByTimeRow(
	DateOnly Date,
	decimal[] CategoriesHours,
	decimal TotalHours
)
{
	/// <summary>
	/// Hours keep the order and count of categoryTimes.
	/// </summary>
	public static CategoriesByTimeRow Create(DateOnly date, TimeSpanSeconds[] categoryTimes)
		=> new(
			Date: date,
			CategoriesHours: categoryTimes
				.Select(h => (decimal)h.TotalHours)
				.ToArray(),
			TotalHours: (decimal)categoryTimes.Sum().TotalHours
		);
}
