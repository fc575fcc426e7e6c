namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

/// <summary>
/// The plugin whose services are being resolved.
/// </summary>
public sealed record PluginContext(PluginSpec Spec, string RootDir);
