namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

/// <summary>
/// A plugin folder: RootDir holds its assemblies, plugin.json, and optionally wwwroot and
/// Translations.
/// </summary>
public sealed record InstalledPlugin(PluginSpec Spec, string RootDir, PluginState State);
