/*
 * Converts a group-by-time report result into a client model holding the group's key, name and
 * dated hour totals.
 */
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByTime;
// ReSharper disable SuggestBaseTypeForParameter

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public record SingleGroupByTimeUsageModel(string Key, string Name, ByTimeDetailsModel[] ByTimeDetails)
{
	public static SingleGroupByTimeUsageModel FromGroupByTimeReportResult(GroupByTimeReportResult groupByTimeReportResult)
	{
		// Each detail is rebuilt as a ByTimeDetailsModel from its Date and TotalHours, keeping the
		// source order.
		return new SingleGroupByTimeUsageModel(groupByTimeReportResult.Key,
			groupByTimeReportResult.Name,
			groupByTimeReportResult.ByTimeDetails.Select(x => new ByTimeDetailsModel(x.Date, x.TotalHours))
				.ToArray());
	}
}
