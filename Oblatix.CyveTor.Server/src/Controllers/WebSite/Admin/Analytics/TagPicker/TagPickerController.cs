/*
 * Serves the analytics tag picker one level at a time. From the tags in startTags it reads the
 * tag-group combinations from the activity report database and takes from each the tag at the next
 * position. It then de-duplicates those names ignoring case, gives each a color, narrows them by a
 * name prefix and sorts them. GetTagAtLevel splits each combination, and the count of tags in
 * startTags decides which position it reads.
 */
#nullable enable
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

[Route("ui-api/analytics/tagPicker")]
public class TagPickerController : Controller
{
    readonly IActivityReportDatabase _groupReportDatabase;

    public TagPickerController(IActivityReportDatabase groupReportDatabase)
    {
        _groupReportDatabase = groupReportDatabase;
    }

    [Authorize]
    [HttpGet]
    [Route("get")]
    public async Task<object> Get(string startTags, bool sortAscending, string? filter, CancellationToken cancellationToken)
    {
        // Zero-based position of the tag to pick. For example, two tags in startTags give level 2,
        // so the third tag of each combination is read; a null or empty startTags reads the first.
        var level = string.IsNullOrEmpty(startTags) ? 0 : TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(startTags).Length;

        var groups = await _groupReportDatabase.GetCommonGroupListsAsync(ReportGroupType.Tags, startTags ?? string.Empty, cancellationToken);

        // Distinct keeps the first spelling met when names differ only in case, so each remaining
        // name gets its color computed once.
        var tags = groups
            .Select(c => GetTagAtLevel(c.Name, level))
            .Where(c => !string.IsNullOrEmpty(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(c => new TagPickerTagViewModel(c!, level, "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(c!))))
            .ToArray();

        if (!string.IsNullOrEmpty(filter))
        {
            tags = tags
                .Where(t => t.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        // Sorting runs after the prefix filter and orders Name with the default string comparer.
        tags = sortAscending
            ? tags.OrderBy(t => t.Name).ToArray()
            : tags.OrderByDescending(t => t.Name).ToArray();

        return new TagPickerViewModel(tags.ToArray());
    }

    string? GetTagAtLevel(string tagCombination, int level)
    {
        var tags = TagUtil.GetDisplayNameWithoutLabels(
            TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));

        // A combination with level or fewer tags has nothing at this position, and the null return
        // drops it in the Where above.
        if (tags.Length <= level)
        {
            return null;
        }

        return tags[level];
    }
}
