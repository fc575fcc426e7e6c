namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// The versions of the clients' API (the "vnd.cyvetor.vN+json" media types), as the request's API
/// version number.
/// </summary>
public static class ApiVersions
{
    public const int V2 = 2;
    public const int V3 = 3;
}
