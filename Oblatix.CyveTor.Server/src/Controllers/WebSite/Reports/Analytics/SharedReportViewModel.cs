/*
 * Builds the view models for shared tag reports: display settings from the server settings
 * snapshot, hour totals per tag combination and per report column, and table groups by date with a
 * completeness flag. Hours start as second counts in TagReportResult, are summed per column and
 * are converted with TimeSpan. Report totals are sums of the per-combination totals and are
 * computed on each read.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class SharedReportSettings
{
    public string DateFormat { get; }
    public string DecimalSeparator { get; }
    public bool UseDecimalHourFormat { get; }
    public string Language { get; set; }
    public DayOfWeek FirstDayOfWeek { get; set; }
    public bool IsLeftMenuCollapsed { get; set; }
    public bool DarkTheme { get; set; }

    public SharedReportSettings(string dateFormat, string decimalSeparator, bool useDecimalHourFormat, string language, DayOfWeek firstDayOfWeek, bool isLeftMenuCollapsed, bool darkTheme)
    {
        DateFormat = dateFormat;
        DecimalSeparator = decimalSeparator;
        UseDecimalHourFormat = useDecimalHourFormat;
        Language = language;
        FirstDayOfWeek = firstDayOfWeek;
        IsLeftMenuCollapsed = isLeftMenuCollapsed;
        DarkTheme = darkTheme;
    }

    /// <summary>
    /// Two flags come from comparisons: decimal hours only when the statistics time span format is
    /// DecimalHours, and dark theme only when the display theme is Dark.
    /// </summary>
    public static SharedReportSettings CreateFromServerSettings(IGlobalAppSettingsSnapshot snapshot)
    {
        return new SharedReportSettings(
            snapshot.GetDisplayDateFormat(),
            snapshot.GetDisplayDecimalSeparator(),
            snapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.DecimalHours,
            snapshot.GetDisplayLanguage(),
            snapshot.GetGeneralFirstDayOfWeek(),
            snapshot.GetIsLeftMenuCollapsed(),
            snapshot.GetDisplayTheme() == Themes.Dark
        );
    }
}

public class SharedReportHomeModel
{
    public string Title { get; set; }
    public string Settings { get; set; }

    public SharedReportHomeModel() { }
}

public class SharedReportViewModel
{
    public string Name { get; set; }
    public object[] Columns { get; set; }
    /// <summary>
    /// Computed on every read, and TagCombinations must be set, since Sum over null throws.
    /// </summary>
    public double TotalHours => TagCombinations.Sum(tc => tc.TotalHours);
    public SharedReportTagCombinationViewModel[] TagCombinations { get; set; }

    public static SharedReportViewModel Create(string name, Tuple<string, TagReportResult>[] tagReportResultByTagCombination)
    {
        var result = new SharedReportViewModel();
        result.Name = name;
        // Columns are taken from the first entry only; an empty input leaves Columns null and
        // TagCombinations empty, so TotalHours is 0.
        result.Columns = tagReportResultByTagCombination.FirstOrDefault()?.Item2.Columns;
        result.TagCombinations = tagReportResultByTagCombination
            .Select(SharedReportTagCombinationViewModel.Create)
            .ToArray();
        return result;
    }
}

public class SharedReportTagCombinationViewModel
{
    public string Name { get; set; }
    public double[] Hours { get; set; }
    public double TotalHours => Hours.Sum();
    public string Color { get; set; }

    /// <summary>
    /// Item1 is the combination name and Item2 its result. For each column index i, the r[i] values
    /// of every row in TotalSeconds are summed and turned into hours, so rows [3600, 1800] and
    /// [1800, 0] give Hours [1.5, 0.5].
    /// </summary>
    public static SharedReportTagCombinationViewModel Create(Tuple<string, TagReportResult> tagReportResultByTagCombination)
    {
        var tagCombination = tagReportResultByTagCombination.Item1;
        var tagReportResult = tagReportResultByTagCombination.Item2;
        return new SharedReportTagCombinationViewModel
        {
            Name = tagCombination,
            Color = "#" + tagCombination.GetRandomColor().ToRgbString(),
            Hours = tagReportResult.Columns.Select((c, i) => TimeSpan.FromSeconds(tagReportResult.TotalSeconds.Sum(r => r[i])).TotalHours).ToArray()
        };
    }
}

public class SharedReportTableViewModel
{
    public SharedReportTableGroupViewModel[] Groups { get; set; }

    public bool IsComplete => GetIsComplete();

    /// <summary>
    /// Completeness is read from the last group only; a non-null Groups must hold at least one
    /// group, because Last() throws on an empty array.
    /// </summary>
    private bool GetIsComplete()
    {
        if (Groups == null)
        {
            return true; // be careful here - we return that report is complete when there are no results.
        }

        return Groups.Last().IsComplete;
    }
}

public class SharedReportTableGroupViewModel
{
    public DateTime Date { get; set; }
    public double TotalHours { get; set; }

    public SharedReportTableGroupItemViewModel[] Tags { get; set; }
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
    public string TagCombination { get; set; }
    public string Notes { get; set; }
    public double TotalHours { get; set; }

    public SharedReportTableGroupItemViewModel(string tagCombination, string notes, double totalHours)
    {
        TagCombination = tagCombination;
        Notes = notes;
        TotalHours = totalHours;
    }
}
