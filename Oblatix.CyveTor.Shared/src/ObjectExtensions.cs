using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared;

public static class ObjectExtensions
{
    /// <summary>True when the value equals one of the given values.</summary>
    public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);

    /// <summary>True when the value equals one of the given values.</summary>
    public static bool IsAnyOf<T>(this T value, IEnumerable<T> values) => values.Contains(value);

    /// <summary>True when the value equals one of the given values, compared with <paramref name="comparer"/>.</summary>
    public static bool IsAnyOf<T>(this T value, IEqualityComparer<T> comparer, params T[] values) => values.Contains(value, comparer);

    /// <summary>The value as indented JSON (Newtonsoft.Json).</summary>
    public static string ToJson(this object? value) => JsonConvert.SerializeObject(value, Formatting.Indented);

    /// <summary>The value as JSON (Newtonsoft.Json) with the given formatting.</summary>
    public static string ToJson(this object? value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
}
