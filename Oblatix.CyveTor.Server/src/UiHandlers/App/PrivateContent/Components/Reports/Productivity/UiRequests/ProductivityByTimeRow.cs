/*
 * Builds one report row per date from productive and unproductive time, using the same score
 * calculation and decimal hour conversion as the team and user rows.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityByTimeRow(
	DateOnly Date,
	decimal ProductivityScore,
	decimal ProductiveHours,
	decimal UnproductiveHours,
	decimal TotalHours)
{
	public static ProductivityByTimeRow Create(
		DateOnly date, 
		TimeSpanSeconds productive,
		TimeSpanSeconds unproductive)
	{
		// For example, 3 productive hours and 1 unproductive hour give ProductiveHours 3,
		// UnproductiveHours 1 and TotalHours 4.
		return new(
			date,
			global::Oblatix.CyveTor.Server.ProductivityAndCategories.ProductivityScore.Get(productive.TotalHours, unproductive.TotalHours),
			(decimal)productive.TotalHours,
			(decimal)unproductive.TotalHours,
			(decimal)(productive + unproductive).TotalHours);
	}
}
