using System.Globalization;

namespace Oblatix.CyveTor.Shared;

public static class ConversionExtensions
{
    /// <summary>The value (a number, or a number's text) as an Int32; throws when it is none.</summary>
    public static int AsInt32(this object? value) => value switch
    {
        null or DBNull => throw new InvalidCastException("A null value is not an Int32."),
        int i => i,
        string s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture),
        _ => Convert.ToInt32(value, CultureInfo.InvariantCulture)
    };

    /// <summary>Replaces <paramref name="find"/> with <paramref name="replace"/> in every text (ignoring case); an empty find changes nothing.</summary>
    public static IEnumerable<string> FindAndReplace(this IEnumerable<string> values, string find, string replace) =>
        values.Select(v => string.IsNullOrEmpty(find) || v is null ? v! : v.Replace(find, replace, StringComparison.OrdinalIgnoreCase));
}
