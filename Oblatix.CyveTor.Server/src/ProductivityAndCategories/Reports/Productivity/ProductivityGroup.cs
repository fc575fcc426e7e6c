/*
 * A report group for one productivity type, using the enum's numeric value as its id, with a
 * display name and a color.
 */
#nullable enable

using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public record ProductivityGroup(ProductivityType ProductivityType, string Name, string Color)
	: IProductivityAndCategoriesGroup
{
	public int Id => (int)ProductivityType;
}
