using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

/// <summary>
/// Finds the plugins installed under the plugins folder ("Plugins" beside the application by
/// default): each subfolder with a plugin.json is one plugin.
/// </summary>
public class PluginManager
{
    public const string SpecFileName = "plugin.json";

    public string PluginsDir { get; }

    public PluginManager()
        : this(Path.Combine(AppContext.BaseDirectory, "Plugins"))
    {
    }

    public PluginManager(string pluginsDir)
    {
        PluginsDir = pluginsDir;
    }

    public InstalledPlugin[] GetInstalledPlugins()
    {
        if (!Directory.Exists(PluginsDir))
            return [];
        return Directory.GetDirectories(PluginsDir)
            .Order(StringComparer.Ordinal)
            .Select(ReadPlugin)
            .OfType<InstalledPlugin>()
            .ToArray();
    }

    private static InstalledPlugin? ReadPlugin(string rootDir)
    {
        var specFile = Path.Combine(rootDir, SpecFileName);
        if (!File.Exists(specFile))
            return null;
        var spec = JsonConvert.DeserializeObject<PluginSpec>(File.ReadAllText(specFile))
                   ?? throw new InvalidOperationException("Empty plugin spec: " + specFile);
        if (string.IsNullOrEmpty(spec.Id) || string.IsNullOrEmpty(spec.ServiceType) || string.IsNullOrEmpty(spec.Assembly))
            throw new InvalidOperationException("Plugin spec needs id, serviceType and assembly: " + specFile);
        return new InstalledPlugin(spec, rootDir, spec.Enabled ? PluginState.Enabled : PluginState.Disabled);
    }
}
