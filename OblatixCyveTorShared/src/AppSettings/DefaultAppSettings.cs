namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The built-in defaults below every settings source.
/// </summary>
public static class DefaultAppSettings
{
    public const int DefaultPortNumber = 8080;

    public static DynamicSettings Create() =>
        DynamicSettings.Empty
            .Update("web.host.portNumber", DefaultPortNumber)
            .Update("web.host.protocol", "http");
}
