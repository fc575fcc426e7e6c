/*
 * Models a time report table as date groups, each listing tag-combination items with notes and
 * hours. The table counts as complete exactly when its last group is flagged complete.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Time;

public class SharedReportTableViewModel
{
    public SharedReportTableGroupViewModel[]? Groups { get; set; }
    public bool IsComplete => GetIsComplete();

    private bool GetIsComplete()
    {
        // A null Groups counts as complete, and an empty array makes Last throw; only the last
        // group's flag is consulted.
        return Groups?.Last().IsComplete ?? true;
    }
}

public class SharedReportTableGroupViewModel
{
    public DateTime Date { get; set; }
    public double TotalHours { get; set; }
    public SharedReportTableGroupItemViewModel[]? Tags { get; set; }
    public bool IsComplete { get; set; }

    public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] tags, double totalHours, bool isComplete)
    {
        Date = date;
        Tags = tags;
        TotalHours = totalHours;
        IsComplete = isComplete;
    }
}

public class SharedReportTableGroupItemViewModel
{
    public string? TagCombination { get; set; }
    public string? Notes { get; set; }
    public double TotalHours { get; set; }

    public SharedReportTableGroupItemViewModel(string tagCombination, string notes, double totalHours)
    {
        TagCombination = tagCombination;
        Notes = notes;
        TotalHours = totalHours;
    }
}
