/*
 * Wraps one dated productivity row from the reporting layer in a UI-facing record, copying its
 * date, score and hour totals field by field without conversion.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityByTimeRowModel(
	DateOnly Date,
	decimal ProductivityScore,
	decimal ProductiveHours,
	decimal UnproductiveHours,
	decimal TotalHours)
{
	/// <summary>
	/// Values pass through unchanged, so units and ranges are whatever the source row holds.
	/// </summary>
	public static ProductivityByTimeRowModel Create(ProductivityByTimeRow row)
	{
		return new ProductivityByTimeRowModel(
			Date: row.Date,
			ProductivityScore: row.ProductivityScore,
			ProductiveHours: row.ProductiveHours,
			UnproductiveHours: row.UnproductiveHours,
			TotalHours: row.TotalHours);
	}
}
