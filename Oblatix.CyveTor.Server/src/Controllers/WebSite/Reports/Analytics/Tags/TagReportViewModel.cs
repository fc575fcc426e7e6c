/*
 * Turns a tag report result into rows for a tag analytics view, one row per tag at the level just
 * below the requested start tags. CreateFromResult first calls GetNode on each result key to find
 * the row name, color, labels and whether the key stops at the start tags. It then merges keys
 * whose names match case-insensitively, adding their per-column hours with SumByIndex. Within each
 * row, hours are also split by label through LabelTranslator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

public class TagReportViewModel
{
	public object[] Columns { get; set; }

	public TagReportViewModelRow[] Rows { get; set; }

	public static TagReportViewModel CreateFromResult(TagReportResult result, string startTags)
	{
		// Seconds become hours per column. Keys are merged by name ignoring case, and the first
		// key in each group supplies the displayed name, color, IsLast and LastKey. Only entries
		// that carry labels feed LabelsHours.
		var n =
			result.Rows
				.Select((r, i) => new
				{
					NameAndColorAndLabels = GetNode(r.Key, startTags),
					Hours = result.TotalSeconds[i].Select(s => TimeSpan.FromSeconds(s).TotalHours).ToArray(),
				})
				.GroupBy(x => x.NameAndColorAndLabels.Item1, StringComparer.OrdinalIgnoreCase)
				.Select(x => new
				{
					Name = x.First().NameAndColorAndLabels.Item1,
					Color = x.First().NameAndColorAndLabels.Item2,
					LabelsHours = x
						.Where(n => n.NameAndColorAndLabels.Item3.Length > 0)
						.GroupBy(n => LabelTranslator(n.NameAndColorAndLabels.Item3)[0])
						.Select(g => new
						{
							Label = LabelTranslator(g.First().NameAndColorAndLabels.Item3),
							Hours = SumByIndex(g.Select(a => a.Hours)),
							TotalHours = g.Sum(n => n.Hours.Sum()),
						}),
					Hours = SumByIndex(x.Select(a => a.Hours)),
					TotalHours = x.Sum(a => a.Hours.Sum()),
					IsLast = x.First().NameAndColorAndLabels.Item4,
					LastKey = x.First().NameAndColorAndLabels.Item5
				});

		// Rows are shown largest total first.
		n = n.OrderByDescending(x => x.TotalHours);

		// Each label's hours are also given as a percentage of the row's hours per column. A
		// column where the row has zero hours gets 0 rather than a division by zero.
		var viewModel = new TagReportViewModel
		{
			Columns = result.Columns,
			Rows = n
				.Select(r => new TagReportViewModelRow
				{
					Name = r.Name,
					Color = "#" + r.Color.ToRgbString(),
					TotalHours = r.TotalHours,
					Hours = r.Hours,
					LastKey = r.LastKey,
					IsLast = r.IsLast,
					LabelsHours =
						r.LabelsHours
							.Select(l => new TagReportViewModelRowLabelHours
							{
							 Name = l.Label[0],
							 Key = l.Label[1],
							 Hours = l.Hours,
							 HoursPercent = l.Hours.Select((h, i) => r.Hours[i] == 0 ? 0 : h / r.Hours[i] * 100).ToArray(),
							 TotalHoursPercent = l.TotalHours / r.TotalHours * 100,
							 TotalHours = l.TotalHours,
							})
							.ToArray(),
				})
				.ToArray(),
		};

		return viewModel;
	}

	/// <summary>
	/// The lookup table is rebuilt on every call. Keys are compared through their string
	/// representation, ignoring case.
	/// </summary>
	static string[] LabelTranslator(string[] label)
	{
		var labelTranslationDictionary = new Dictionary<string[], string[]>
		{
		 {
				new[] {TagLabels.Billable},
				new[] {"Billable", TagLabels.Billable}
		}
		};

		var s = label.GetLabelStringRepresentation();
		// With no match, SingleOrDefault yields a default pair whose Value is null, so the label
		// text is used as both display name and key.
		return labelTranslationDictionary
			.SingleOrDefault(lt => lt.Key.GetLabelStringRepresentation().Equals(s, StringComparison.OrdinalIgnoreCase))
			.Value
		 ?? new[] { s, s };
	}

	/// <summary>
	/// With startTags "a, b", the key "a, b, c" gives name "c" and isLast false. The key "a, b"
	/// gives name "[a, b]", isLast true and LastKey "a, b". Labels are taken off the tags before
	/// the depth is compared.
	/// </summary>
	static Tuple<string, int, string[], bool, string> GetNode(string tags, string startTags)
	{
		var split = tags.GetAllSingleTagsInSingleCasingFromTagCombination();
		var labels = split.GetLabels();
		if (labels.Any())
			split = split.GetDisplayKeyWithoutLabels();

		var startTagsSplit = startTags.GetAllSingleTagsInSingleCasingFromTagCombination();

		// Last rows take their random color from the final start tag, so they are colored like
		// that tag.
		var lastName = split.Length <= startTagsSplit.Length ? startTagsSplit[^1] : split[startTagsSplit.Length];
		var color = lastName.GetRandomColor();
		var isLast = split.Length <= startTagsSplit.Length;

		return Tuple.Create(isLast ? "[" + startTags + "]" : split[startTagsSplit.Length], color, labels,
		 isLast,
		 isLast ? startTags : null);
	}

	/// <summary>
	/// Adds arrays element by element, and the result is as long as the longest input: [1,2] and
	/// [3,4,5] give [4,6,5].
	/// </summary>
	static double[] SumByIndex(IEnumerable<double[]> values)
	{
		var result = new List<double>();

		foreach (var array in values)
		{
			for (var i = 0; i < array.Length; i++)
			{
				if (result.Count < i + 1)
					result.Add(array[i]);
				else
					result[i] += array[i];
			}
		}

		return result.ToArray();
	}
}
