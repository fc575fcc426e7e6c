/*
 * Builds and parses the tag text that links an activity to a FreshBooks project or project
 * service. The project id follows '#', and a service id, if any, follows ';'. Parsing reads only
 * what comes after the last '#'.
 */
using Oblatix.CyveTor.Shared.Tags;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks;

public static class FreshBooksTagFormatter
{
    public static string FormatTag(int projectId, string projectTitle)
    {
        // Commas in the title become spaces, e.g. (42, "Acme, Inc") gives "Acme  Inc #42".
        return $"{projectTitle.Replace(',', ' ')} #{projectId}";
    }

    public static string FormatTag(int projectId, int serviceId, string serviceName)
    {
        return $"{serviceName.Replace(',', ' ')} #{projectId};{serviceId}";
    }

    public static bool TryParseTagCombination(string tagCombination, string[] startingTags, ILogger logger, out int projectId, out int? serviceId)
    {
        projectId = 0;
        serviceId = null;

        if (tagCombination == null || !tagCombination.StartsWith(TagUtil.GetDisplayKey(startingTags), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the last single tag of the combination is parsed, after the starting-tags prefix
        // has been checked case-insensitively.
        if (!tagCombination.Contains('#') ||
            TryParseTag(TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination)).LastOrDefault(), out projectId, out serviceId) == false)
        {
            logger.LogInformation("Could not parse FreshBooks tag from activity name " + tagCombination);
            return false;
        }

        return true;
    }

    public static bool TryParseTag(string tag, out int projectId, out int? serviceId)
    {
        projectId = 0;
        serviceId = null;

        if (tag == null || !tag.Contains('#'))
        {
            return false;
        }

        // "Design #42;7" splits into ["42","7"], giving projectId 42 and serviceId 7. "Design #42"
        // gives projectId 42 with no service.
        var values = tag[(tag.LastIndexOf('#') + 1)..].Split(';');

        // TryParse writes projectId before the later checks run, so a false return can still leave
        // it set, as with "#42;x".
        if (values.Length > 2 || !int.TryParse(values[0], out projectId))
        {
            return false;
        }

        if (values.Length == 1)
        {
            return true;
        }

        if (int.TryParse(values[1], out var parsedServiceId))
        {
            serviceId = parsedServiceId;

            return true;
        }

        return false;
    }
}
