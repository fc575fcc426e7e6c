using System.Globalization;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Shared.Http;

/// <summary>
/// A media type split into its parts: "application/vnd.cyvetor.v3+json; charset=utf-8" has the
/// type "application", the vendor subtype "vnd.cyvetor.v3" (API version 3) and the format "json";
/// "image/png" has the format "png".
/// </summary>
public sealed partial class ParsedMediaType
{
    private ParsedMediaType(string type, string subType, string? suffix)
    {
        Type = type;
        SubType = subType;
        Suffix = suffix;
    }

    public string Type { get; }

    /// <summary>The subtype without its "+suffix".</summary>
    public string SubType { get; }

    /// <summary>The structured syntax suffix ("json" of "+json"), if any.</summary>
    public string? Suffix { get; }

    /// <summary>The media type without parameters, e.g. "application/vnd.cyvetor.v3+json".</summary>
    public string MediaType => $"{Type}/{SubType}{(Suffix is null ? "" : "+" + Suffix)}";

    public bool IsVendorSubType => SubType.StartsWith("vnd.", StringComparison.OrdinalIgnoreCase);

    /// <summary>The version of a vendor subtype ending in ".v&lt;number&gt;", else null.</summary>
    public int? ApiVersion
    {
        get
        {
            var match = VersionPattern().Match(SubType);
            return IsVendorSubType && match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }
    }

    /// <summary>The data format: the suffix when there is one, else the subtype ("png", "json").</summary>
    public string Format => (Suffix ?? SubType).ToLowerInvariant();

    public static ParsedMediaType Parse(string mediaType)
    {
        var withoutParameters = mediaType.Split(';')[0].Trim();
        var slash = withoutParameters.IndexOf('/');
        if (slash <= 0 || slash == withoutParameters.Length - 1)
        {
            throw new FormatException($"'{mediaType}' is not a media type.");
        }

        var type = withoutParameters[..slash];
        var subType = withoutParameters[(slash + 1)..];
        var plus = subType.LastIndexOf('+');
        return plus > 0
            ? new ParsedMediaType(type, subType[..plus], subType[(plus + 1)..])
            : new ParsedMediaType(type, subType, null);
    }

    public override string ToString() => MediaType;

    [GeneratedRegex(@"\.v(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionPattern();
}
