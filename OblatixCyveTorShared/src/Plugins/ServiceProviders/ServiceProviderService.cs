using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders;

/// <summary>
/// Loads the assemblies of the enabled plugins of some service types and keeps the
/// IDatabaseServiceProvider classes found in them, by provider and database type.
/// </summary>
public class ServiceProviderService
{
    private readonly PluginManager _pluginManager;
    private readonly Dictionary<string, Assembly> _loadedAssemblies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(DatabaseServiceProviderAttribute Attribute, Type Type)> _databaseServiceProviders = new();

    public ServiceProviderService(PluginManager pluginManager)
    {
        _pluginManager = pluginManager;
    }

    /// <summary>
    /// Loads the plugins of the service types (each assembly once per process) and returns the
    /// assemblies loaded now. With a builder, the database service provider classes found are
    /// registered in it too.
    /// </summary>
    public IEnumerable<Assembly> LoadAndRegisterServiceProviders(ContainerBuilder? builder, string[] serviceTypes)
    {
        var loaded = new List<Assembly>();
        lock (_loadedAssemblies)
        {
            var plugins = _pluginManager.GetInstalledPlugins()
                .Where(p => p.State == PluginState.Enabled)
                .Where(p => serviceTypes.Contains(p.Spec.ServiceType, StringComparer.OrdinalIgnoreCase));
            foreach (var plugin in plugins)
            {
                var path = Path.GetFullPath(Path.Combine(plugin.RootDir, plugin.Spec.Assembly));
                if (_loadedAssemblies.ContainsKey(path))
                    continue;
                var assembly = Assembly.LoadFrom(path);
                _loadedAssemblies[path] = assembly;
                AddDatabaseServiceProviders(assembly);
                loaded.Add(assembly);
            }
        }

        if (builder != null)
        {
            foreach (var type in loaded.SelectMany(GetDatabaseServiceProviderTypes).Select(t => t.Type).Distinct())
                builder.RegisterType(type).AsSelf().As<IDatabaseServiceProvider>();
        }
        return loaded;
    }

    /// <summary>
    /// Adds the database service providers of an assembly that is already loaded (a storage
    /// assembly referenced directly).
    /// </summary>
    public void AddDatabaseServiceProviders(Assembly assembly)
    {
        lock (_databaseServiceProviders)
        {
            foreach (var entry in GetDatabaseServiceProviderTypes(assembly))
            {
                if (!_databaseServiceProviders.Contains(entry))
                    _databaseServiceProviders.Add(entry);
            }
        }
    }

    /// <summary>
    /// The providers known for the name, one per database type; names match ignoring case.
    /// </summary>
    public IDatabaseServiceProvider[] GetDatabaseServiceProviders(string provider)
    {
        lock (_databaseServiceProviders)
        {
            return _databaseServiceProviders
                .Where(p => string.Equals(p.Attribute.Provider, provider, StringComparison.OrdinalIgnoreCase))
                .Select(p => (IDatabaseServiceProvider)Activator.CreateInstance(p.Type)!)
                .ToArray();
        }
    }

    public string[] GetProviderNames()
    {
        lock (_databaseServiceProviders)
            return _databaseServiceProviders.Select(p => p.Attribute.Provider).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static IEnumerable<(DatabaseServiceProviderAttribute, Type)> GetDatabaseServiceProviderTypes(Assembly assembly)
    {
        return assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IDatabaseServiceProvider).IsAssignableFrom(t))
            .SelectMany(t => t.GetCustomAttributes<DatabaseServiceProviderAttribute>().Select(a => (a, t)));
    }
}
