/*
 * Client-facing row giving one user's id, name and total hours for a group.
 */
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroupUsers;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public record SingleGroupByUserUsageModel(string Id, string Name, double TotalHours)
{
	/// <summary>
	/// Copies Id, Name and TotalHours unchanged from the view model.
	/// </summary>
	public static SingleGroupByUserUsageModel FromTopGroupUserViewModel(
		TopGroupUserViewModel topGroupUserViewModel)
	{
		return new SingleGroupByUserUsageModel(topGroupUserViewModel.Id, topGroupUserViewModel.Name,
			topGroupUserViewModel.TotalHours);
	}
}
