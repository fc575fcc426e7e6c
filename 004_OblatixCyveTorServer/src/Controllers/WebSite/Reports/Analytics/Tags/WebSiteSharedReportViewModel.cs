/*
 * Builds a shared tag report from pairs of a tag-combination name and its report result. The
 * column set comes from the first pair, and each pair becomes a row with a color and per-column
 * hours. The totals are computed on read rather than stored.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

public class SharedReportViewModel
{
    public string? Name { get; set; }
    public object[]? Columns { get; set; }
    /// <summary>
    /// Computed on each read; throws if TagCombinations is null.
    /// </summary>
    public double TotalHours => TagCombinations.Sum(a => a.TotalHours);
    public SharedReportTagCombinationViewModel[]? TagCombinations { get; set; }

    public static SharedReportViewModel Create(
        string name,
        Tuple<string, TagReportResult>[] tagReportResultByTagCombination)
    {
        return new SharedReportViewModel
        {
            Name = name,
            Columns = tagReportResultByTagCombination.FirstOrDefault()?.Item2.Columns,
            TagCombinations = Enumerable.ToArray(tagReportResultByTagCombination.Select(SharedReportTagCombinationViewModel.Create))
        };
    }
}

public class SharedReportTagCombinationViewModel
{
    public string? Name { get; set; }
    public double[]? Hours { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Throws if Hours is null.
    /// </summary>
    public double TotalHours => Hours!.Sum();

    public static SharedReportTagCombinationViewModel Create(Tuple<string, TagReportResult> tagReportResultByTagCombination)
    {
        return new SharedReportTagCombinationViewModel
        {
            Name = tagReportResultByTagCombination.Item1,
            Color = "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(tagReportResultByTagCombination.Item1)),
            Hours = tagReportResultByTagCombination.Item2.Columns!
                .Select((_, index) => tagReportResultByTagCombination.Item2.TotalSeconds.Sum(a => a[index]))
                .Select(a => TimeSpan.FromSeconds(a).TotalHours)
                .ToArray()
        };
    }
}
