/*
 * Converts between timeline types and timeline keys of the form "prefix-userId" for the
 * productivity and categories timelines. Format builds a key and Parse splits it back, using
 * TryMap to turn the lower-case prefix into the full type name. Unknown types or malformed keys
 * throw ArgumentException.
 */
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ProductivityAndCategoriesTimelineKeyFormatter
{
    /// <summary>
    /// Maps a timeline type to a key, for example "CyveTor/Productivity" with user 42 gives
    /// "productivity-42". Any other type throws.
    /// </summary>
    public static string Format(string TimelineType, int userId)
    {
        return TimelineType switch
        {
            "CyveTor/Productivity" => $"productivity-{userId}",
            "CyveTor/Categories" => $"categories-{userId}",
            _ => throw new ArgumentException("Invalid timeline type: " + TimelineType)
        };
    }
    
    /// <summary>
    /// The key must split on '-' into exactly two parts: a known prefix and an integer. For
    /// example, "categories-7" gives ("CyveTor/Categories", 7), while "categories" or "foo-7"
    /// throw.
    /// </summary>
    public static (string timelineType, int userId) Parse(string timelineKey)
    {
        var timelineTypeAndUserId = timelineKey.Split('-', StringSplitOptions.None);
        if (timelineTypeAndUserId.Length != 2
            || !TryMap(timelineTypeAndUserId[0], out var timelineType)
            || !int.TryParse(timelineTypeAndUserId[1], out var userId))
        {
            throw new ArgumentException("Invalid timeline key: " + timelineKey);
        }

        return (timelineType, userId);
    }

    /// <summary>
    /// The match is case-sensitive, so "Productivity" maps to null and returns false.
    /// </summary>
    internal static bool TryMap(string timelineTypePart, [NotNullWhen(true)] out string? result)
    {
        result = timelineTypePart switch
        {
            "productivity" => "CyveTor/Productivity",
            "categories" => "CyveTor/Categories",
            _ => null
        };

        return result != null;
    }
}
