/*
 * Converts between a timeline type plus user id and a compact key string such as
 * "productivity-42", in both directions.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ProductivityAndCategoriesTimelineKeyFormatter
{
    /// <summary>
    /// Any type outside the two known names throws ArgumentException instead of producing a key.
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
    /// The key must split on '-' into exactly two parts: a known prefix and an int. For example,
    /// "categories-7" gives ("CyveTor/Categories", 7). Any other shape throws ArgumentException.
    /// </summary>
    public static (string timeType, int userId) Parse(string timelineKey)
    {
        var parts = timelineKey.Split('-', StringSplitOptions.None);
        if (parts.Length != 2 || !TryTimelineKeyToType(parts[0], out var type) || !int.TryParse(parts[1], out var userId))
            throw new ArgumentException("Invalid timeline key: " + timelineKey);
        return (type, userId);
    }

    /// <summary>
    /// Maps a key prefix back to its timeline type. NotNullWhen lets callers use timelineType
    /// without a null check after a true result.
    /// </summary>
    internal static bool TryTimelineKeyToType(string timelineKey, [NotNullWhen(true)] out string? timelineType)
    {
        timelineType = timelineKey switch
        {
            "productivity" => "CyveTor/Productivity",
            "categories" => "CyveTor/Categories",
            _ => null
        };
        return timelineType != null;
    }
}
