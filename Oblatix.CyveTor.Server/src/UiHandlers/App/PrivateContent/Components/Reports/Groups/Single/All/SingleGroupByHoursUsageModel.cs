/*
 * Converts an hours-based report view into a client model, pairing display hours with named hour
 * series.
 */
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByHours;
// ReSharper disable SuggestBaseTypeForParameter

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public record SingleGroupByHoursUsageModel(int[] DisplayHours, SingleGroupByHoursModel[] ByHours)
{
	/// <summary>
	/// The display hours array is passed through as is, and each series is converted by
	/// SingleGroupByHoursModel.FromHoursViewModel.
	/// </summary>
	public static SingleGroupByHoursUsageModel FromByHoursViewModel(ByHoursViewModel byHoursViewModel)
	{
		return new SingleGroupByHoursUsageModel(byHoursViewModel.DisplayHours,
			byHoursViewModel.ByHours.Select(SingleGroupByHoursModel.FromHoursViewModel).ToArray());
	}
}
