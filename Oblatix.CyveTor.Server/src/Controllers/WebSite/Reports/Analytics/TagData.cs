/*
 * One report row: a title and its column values, already formatted as text.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class TagData
{
    public string Title { get; set; }

    public string[] Values { get; set; }
}
