namespace Oblatix.CyveTor.Shared.Http.ServicesHttpClient;

public static class DotNetVersionFormatter
{
    /// <summary>The installed .NET versions as one text, separated by ";"; none gives "".</summary>
    public static string FormatDotNetVersions<T>(IEnumerable<T>? versions) =>
        versions is null ? "" : string.Join(";", versions.Where(v => v is not null).Select(v => v!.ToString()));
}
