namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

/// <summary>
/// The plugin.json of a plugin folder: its id, the service type it serves ("Storage",
/// "ScreenshotStorage", "Server") and its main assembly file; "enabled": false switches it off.
/// </summary>
public sealed record PluginSpec(string Id, string ServiceType, string Assembly)
{
    public bool Enabled { get; init; } = true;
}
