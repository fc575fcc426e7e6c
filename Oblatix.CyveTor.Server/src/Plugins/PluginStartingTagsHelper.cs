/*
 * Extension methods that split comma-separated text into trimmed, non-empty entries; the nullable
 * variant returns null instead of an empty array for null or blank input.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Plugins;

public static class PluginStartingTagsHelper
{
    public static string[]? SplitStringOrNull(this string? input)
    {
        if (input == null || input.Trim().IsNullOrEmpty())
        {
            return null;
        }

        return SplitString(input);
    }

    public static string[] SplitString(this string input)
    {
        // Example: " a, ,b " yields ["a", "b"], since entries are trimmed and then blank ones are
        // dropped.
        return input.Trim()
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray();
    }
}
