namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Column unit of a date-headed report table.
/// </summary>
public enum SumBy
{
    Day,
    Month,
}
