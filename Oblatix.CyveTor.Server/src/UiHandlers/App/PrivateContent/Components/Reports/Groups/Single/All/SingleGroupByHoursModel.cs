/*
 * Client-facing copy of one named series of hour totals.
 */
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByHours;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public record SingleGroupByHoursModel(string Name, double[] TotalHours)
{
	/// <summary>
	/// Copies the name and the same TotalHours array reference.
	/// </summary>
	public static SingleGroupByHoursModel FromHoursViewModel(HoursViewModel hours)
	{
		return new SingleGroupByHoursModel(hours.Name, hours.TotalHours);
	}
}
