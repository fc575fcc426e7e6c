/*
 * Represents one donut slice for the UI. Its display name and colour come from a productivity type
 * name, and the caller supplies the tooltip text and percentage unchanged.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityDonutChartValueModel(
	string Name,
	string TooltipValue,
	decimal Percent,
	string Color)
{
	public static ProductivityDonutChartValueModel Create(
		ProductivityTypeName productivityTypeName,
		string tooltipValue,
		decimal percent)
	{
		return new ProductivityDonutChartValueModel(
			Name: productivityTypeName.Name,
			TooltipValue: tooltipValue,
			Percent: percent,
			Color: productivityTypeName.Color);
	}
}
