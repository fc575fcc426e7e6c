using Oblatix.CyveTor.Shared.Tags;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest;

/// <summary>
/// A task's tag ends in "#project;task"; parsing reads after the last '#', so names may contain '#'
/// but commas are replaced since commas separate tags.
/// </summary>
public static class HarvestTagFormatter
{
    public static string FormatTag(long projectId, long taskId, string taskName) =>
        $"{taskName.Replace(',', ' ')} #{projectId};{taskId}";

    /// <summary>
    /// False, without logging, for a combination that does not begin with the starting tags; false,
    /// logged, when its last tag has no project and task ids.
    /// </summary>
    public static bool TryParseTagCombination(string tagCombination, string[] startingTags, ILogger logger, out long projectId, out long? taskId)
    {
        projectId = 0;
        taskId = null;
        if (tagCombination == null || !tagCombination.StartsWith(TagUtil.GetDisplayKey(startingTags), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var tag = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination)).LastOrDefault();
        var values = tag == null || !tag.Contains('#') ? [] : tag[(tag.LastIndexOf('#') + 1)..].Split(';');
        if (values.Length != 2 || !long.TryParse(values[0], out projectId) || !long.TryParse(values[1], out var parsedTaskId))
        {
            logger.LogInformation("Could not parse Harvest tag from activity name " + tagCombination);
            return false;
        }

        taskId = parsedTaskId;
        return true;
    }
}
