using System.Net;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string? value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    private static readonly string[] LineSeparators = ["\r\n", "\n", "\r"];

    /// <summary>The lines of the text (any of CR LF, LF or CR ends a line); null gives none.</summary>
    public static string[] SplitIntoLines(this string? value, StringSplitOptions options = StringSplitOptions.None) =>
        value is null ? [] : value.Split(LineSeparators, options);

    /// <summary>
    /// Splits at the first <paramref name="separator"/>: the part before and the part after it.
    /// Without the separator the whole text is the first part and the second is empty.
    /// </summary>
    public static Tuple<string, string> SplitFirst(this string value, string separator)
    {
        var index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0
            ? Tuple.Create(value, "")
            : Tuple.Create(value[..index], value[(index + separator.Length)..]);
    }

    /// <summary>
    /// Splits at the last <paramref name="separator"/>: the part before and the part after it.
    /// Without the separator the whole text is the first part and the second is empty.
    /// </summary>
    public static Tuple<string, string> SplitLast(this string value, string separator)
    {
        var index = value.LastIndexOf(separator, StringComparison.Ordinal);
        return index < 0
            ? Tuple.Create(value, "")
            : Tuple.Create(value[..index], value[(index + separator.Length)..]);
    }

    /// <summary>The text without <paramref name="end"/> at its end, if it ends so (ordinal); null stays null.</summary>
    public static string? RemoveEnd(this string? value, string end) =>
        value is not null && value.EndsWith(end, StringComparison.Ordinal) ? value[..^end.Length] : value;

    /// <summary>The first <paramref name="length"/> characters (all of a shorter text).</summary>
    public static string Left(this string value, int length) => value.Length <= length ? value : value[..length];

    /// <summary>"SomeName" to "someName".</summary>
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) || char.IsLower(value[0]) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    /// <summary>"someName" to "SomeName".</summary>
    public static string ToPascalCase(this string value) =>
        string.IsNullOrEmpty(value) || char.IsUpper(value[0]) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    public static string? UrlDecode(this string? value) => value is null ? null : WebUtility.UrlDecode(value);

    public static string? UrlEncode(this string? value) => value is null ? null : WebUtility.UrlEncode(value);

    /// <summary>True when the text is null or empty.</summary>
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    /// <summary>True when the text is null, empty or only white space.</summary>
    public static bool IsNullOrWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value);
}
