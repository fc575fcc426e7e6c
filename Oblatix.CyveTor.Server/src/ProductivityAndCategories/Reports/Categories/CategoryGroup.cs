/*
 * Report group for one category, with its id, display name and color.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

public record CategoryGroup(int CategoryId, string Name, string Color) : IProductivityAndCategoriesGroup
{
    /// <summary>
    /// Exposes CategoryId as the Id that the group interface requires.
    /// </summary>
    public int Id => CategoryId;
}
