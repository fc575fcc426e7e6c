namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// Productivity of a group. Ignore, Productive and Unproductive are the values an administrator
/// assigns; Uncategorized stands for groups with no assignment, and Neutral for groups that count
/// neither way.
/// </summary>
public enum ProductivityType
{
    Uncategorized = 0,
    Productive = 1,
    Unproductive = 2,
    Ignore = 3,
    Neutral = 4,

    /// <summary>The name the productivity names list uses for unproductive time.</summary>
    NotProductive = Unproductive,
}

public static class ProductivityTypeExtensions
{
    /// <summary>
    /// Parses the productivity type names that the category service sends ("Productive",
    /// "Unproductive", "NotProductive", "Neutral", "Ignore", case-insensitive). With includeBuiltIn
    /// the built-in Ignore value is accepted too; anything else gives Uncategorized.
    /// </summary>
    public static ProductivityType ParseProductivityType(this string? value, bool includeBuiltIn = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return ProductivityType.Uncategorized;

        if (!Enum.TryParse(value.Trim(), true, out ProductivityType type) || !Enum.IsDefined(type))
            return ProductivityType.Uncategorized;

        if (type == ProductivityType.Ignore && !includeBuiltIn)
            return ProductivityType.Uncategorized;

        return type;
    }
}
