

/*
 * One category donut-chart slice: its label, tooltip text, percentage and color.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesDonutChartValueModel(
    string Name,
    string TooltipValue,
    decimal Percent,
    string Color
    )
{
    /// <summary>
    /// Name and color are copied from the category, while the caller supplies the tooltip text and
    /// percent.
    /// </summary>
    public static CategoriesDonutChartValueModel Create(CategoryModel category, string tooltipValue, decimal percent)
    {
        return new(category.Name, tooltipValue, percent, category.Color);
    }
}
