/*
 * Copies a report row into a separate UI model, sharing the same CategoriesHours array instance
 * rather than cloning it.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesByTimeRowModel(
	DateOnly Date,
	decimal[] CategoriesHours,
	decimal TotalHours
)
{
	public static CategoriesByTimeRowModel Create(CategoriesByTimeRow row)
		=> new(
			Date: row.Date,
			CategoriesHours: row.CategoriesHours,
			TotalHours: row.TotalHours
		);
}
