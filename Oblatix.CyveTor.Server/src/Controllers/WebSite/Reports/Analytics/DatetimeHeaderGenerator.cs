/*
 * Builds the column headings for a date-based report and sums per-date values into those columns.
 * The constructor walks day by day from start to end and adds a title each time the title changes,
 * so Titles exists before GetIndex or CreateTagData run. CreateTagData maps each date key to its
 * column and formats each total with two decimals.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class DatetimeHeaderGenerator : IHeaderGenerator<DateTime>
{
    private readonly DateTime _start;
    private readonly DateTime _end;
    private readonly SumBy _sumBy;

    public string[] Titles { get; set; }

    public DatetimeHeaderGenerator(DateTime start, DateTime end, SumBy sumBy)
    {
        _start = start;
        _end = end;
        _sumBy = sumBy;
        InitializeTitles();
    }

    /// <summary>
    /// Month titles hold only the month number and repeat across years, so a title lookup could hit
    /// the wrong column; the index is computed instead. Example: start 2023-11-15 and date
    /// 2024-01-20 give 1*12 + 1 - 11 = 2, the third column.
    /// </summary>
    private int GetIndex(DateTime date)
    {
        if (_sumBy == SumBy.Month)
        {
            return (date.Year - _start.Year) * 12 + date.Month - _start.Month;
        }

        // Day titles are the full DateTime.ToString() text in the current culture, and AddDays
        // keeps start's time of day, so a key with another time of day finds no match and gives
        // -1.
        return Array.IndexOf(Titles, GetTitle(date));
    }

    private void InitializeTitles()
    {
        DateTime currentDate = _start;
        string? currentlyProcessedTitle = null;
        var titles = new List<string>();
        for (; currentDate <= _end; currentDate = currentDate.AddDays(1))
        {
            if (currentlyProcessedTitle != GetTitle(currentDate))
            {
                currentlyProcessedTitle = GetTitle(currentDate);
                titles.Add(currentlyProcessedTitle);
            }
        }

        Titles = titles.ToArray();
    }

    private string GetTitle(DateTime date)
    {
        return _sumBy switch
               {
                   SumBy.Day => date.ToString(),
                   SumBy.Month => date.Month.ToString(),
                   _ => throw new ArgumentOutOfRangeException()
               };
    }

    public TagData CreateTagData(string title, Dictionary<DateTime, double> daysWithHours)
    {
        var sum = new double[Titles.Length];

        // Every date key must map to an existing title, or GetIndex returns an index outside
        // the array and the array access throws.
        foreach (KeyValuePair<DateTime, double> keyValuePair in daysWithHours)
        {
            sum[GetIndex(keyValuePair.Key)] += keyValuePair.Value;
        }

        return new TagData()
        {
            Title = title,
            Values = sum.Select(v => v.ToString("F2")).ToArray()
        };
    }
}
