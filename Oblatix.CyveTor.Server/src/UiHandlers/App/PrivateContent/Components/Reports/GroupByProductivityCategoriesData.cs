/*
 * Grouping choice for productivity categories data: by team, value 1, or by user, value 2.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

public enum GroupByProductivityCategoriesData : int
{
	Team = 1,

	User = 2,
}
