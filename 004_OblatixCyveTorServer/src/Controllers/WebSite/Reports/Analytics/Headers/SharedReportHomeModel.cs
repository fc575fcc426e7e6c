/*
 * Holds a nullable title and a nullable settings string.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Headers;

public class SharedReportHomeModel
{
    public string? Title { get; set; }
    public string? Settings { get; set; }
}
