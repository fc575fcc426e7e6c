namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Makes the column titles of a report table and turns one row's values, keyed by column, into
/// its cells.
/// </summary>
public interface IHeaderGenerator<T>
{
    string[] Titles { get; set; }

    TagData CreateTagData(string title, Dictionary<T, double> valuesByColumn);
}
