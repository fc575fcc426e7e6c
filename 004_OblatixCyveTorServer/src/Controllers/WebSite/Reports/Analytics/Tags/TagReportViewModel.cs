/*
 * Turns a tag report result into the rows for one level of a tag tree below the given start tags.
 * GetNode reduces each result row's tag combination to the next tag under the start tags, or to a
 * bracketed start-tag node when nothing lies deeper. Rows that land on the same name, ignoring
 * case, are merged, and their per-column seconds become hours added column by column with
 * SumByIndex. Rows that carry labels are also split into label sub-rows, named through
 * LabelTranslator, each with its share of the parent per column. Rows are ordered by total hours,
 * largest first.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

public class TagReportViewModel
{
    public object[] Columns { get; set; }
    public TagReportViewModelRow[] Rows { get; set; }

    /// <summary>
    /// The index c pairs each row with the TotalSeconds entry at the same position, so Rows and
    /// TotalSeconds must line up one to one.
    /// </summary>
    public static TagReportViewModel CreateFromResult(TagReportResult result, string startTags)
    {
        var rows = result.Rows
            .Select((a, c) => new
            {
                NameAndColorAndLabels = GetNode(a.Key, startTags),
                Hours = result.TotalSeconds[c].Select(d => TimeSpan.FromSeconds(d).TotalHours).ToArray()
            })
            .GroupBy(a => a.NameAndColorAndLabels.Item1, StringComparer.OrdinalIgnoreCase)
            .Select(a => new
            {
                Name = a.First().NameAndColorAndLabels.Item1,
                Color = a.First().NameAndColorAndLabels.Item2,
                LabelsHours = a
                    .Where(e => e.NameAndColorAndLabels.Item3.Length != 0)
                    .GroupBy(f => LabelTranslator(f.NameAndColorAndLabels.Item3)[0])
                    .Select(g => new
                    {
                        Label = LabelTranslator(g.First().NameAndColorAndLabels.Item3),
                        Hours = SumByIndex(g.Select(c => c.Hours)),
                        TotalHours = g.Sum(d => d.Hours.Sum())
                    }),
                Hours = SumByIndex(a.Select(i => i.Hours)),
                TotalHours = a.Sum(n => n.Hours.Sum()),
                IsLast = a.First().NameAndColorAndLabels.Item4,
                LastKey = a.First().NameAndColorAndLabels.Item5
            })
            .OrderByDescending(a => a.TotalHours);

        var vm = new TagReportViewModel
        {
            Columns = result.Columns,
            Rows = rows.Select(a => new TagReportViewModelRow
            {
                Name = a.Name,
                Color = "#" + ColorHelper.ToRgbString(a.Color),
                TotalHours = a.TotalHours,
                Hours = a.Hours,
                LastKey = a.LastKey,
                IsLast = a.IsLast,
                LabelsHours = a.LabelsHours.Select(br => new TagReportViewModelRowLabelHours
                {
                    Name = br.Label[0],
                    Key = br.Label[1],
                    Hours = br.Hours,
                    HoursPercent = br.Hours.Select((d, i) => a.Hours[i] == 0 ? 0 : d / a.Hours[i] * 100).ToArray(),
                    TotalHoursPercent = br.TotalHours / a.TotalHours * 100,
                    TotalHours = br.TotalHours
                })
                .ToArray()
            }).ToArray()
        };

        return vm;
    }

    /// <summary>
    /// Returns a pair of display name and key. It matches through the string representation because
    /// a dictionary keyed by arrays compares keys by reference. An unknown label set yields its
    /// representation twice.
    /// </summary>
    private static string[] LabelTranslator(string[] a)
    {
        var labelTranslationTable = new Dictionary<string[], string[]>
        {
            { new[] { TagLabels.Billable }, new[] { "Billable", TagLabels.Billable } }
        };

        var labelStringRepresentation = TagUtil.GetLabelStringRepresentation(a);
        var translation = labelTranslationTable
            .SingleOrDefault(c => TagUtil.GetLabelStringRepresentation(c.Key)
                .Equals(labelStringRepresentation, StringComparison.OrdinalIgnoreCase))
            .Value;

        return translation ?? new[] { labelStringRepresentation, labelStringRepresentation };
    }

    /// <summary>
    /// Example: with start tags "dev" and combination "dev, backend, api", the name is "backend"
    /// and IsLast is false. With combination "dev", the name is "[dev]", IsLast is true and LastKey
    /// is "dev".
    /// </summary>
    private static Tuple<string, int, string[], bool, string> GetNode(string a, string c)
    {
        var aTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a);
        var labels = TagUtil.GetLabels(aTags);

        if (labels.Any())
        {
            aTags = TagUtil.GetDisplayKeyWithoutLabels(aTags);
        }

        var cTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(c);

        // The color seed is the node's own tag, or the last start tag for the bracketed node.
        var lastTag = aTags.Length <= cTags.Length ? cTags.Last() : aTags[cTags.Length];
        var color = RandomColorGenerator.GetRandomColor(lastTag);
        var lastKey = aTags.Length <= cTags.Length;

        return Tuple.Create(lastKey ? "[" + c + "]" : aTags[cTags.Length], color, labels, lastKey,
            lastKey ? c : null);
    }

    /// <summary>
    /// Adds the arrays element by element, and the result is as long as the longest input. For
    /// example, [1,2] and [3,4,5] give [4,6,5]. An empty input gives an empty array.
    /// </summary>
    private static double[] SumByIndex(IEnumerable<double[]> a)
    {
        var newArray = new List<double>();

        foreach (var da in a)
        {
            for (var index = 0; index < da.Length; index++)
                if (newArray.Count < index + 1)
                {
                    newArray.Add(da[index]);
                }
                else
                {
                    newArray[index] += da[index];
                }
        }

        return newArray.ToArray();
    }
}
