using System.Reflection;
using System.Runtime.Loader;
using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders;

/// <summary>
/// Loads the assemblies of the enabled plugins of some service types ("Storage",
/// "ScreenshotStorage", "Server"), each once per process, into the application's load context.
/// A storage plugin's database service providers are the classes marked
/// [DatabaseServiceProvider(provider, databaseType)] in its assembly.
/// </summary>
public class ServiceProviderService
{
    private readonly PluginManager _pluginManager;
    private readonly Dictionary<string, Assembly> _loadedAssemblies = new(StringComparer.OrdinalIgnoreCase);

    public ServiceProviderService(PluginManager pluginManager)
    {
        _pluginManager = pluginManager;
    }

    /// <summary>
    /// Returns the assemblies loaded now. With a builder, the database service providers found in
    /// them are registered in it (as themselves and as IDatabaseServiceProvider).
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
                var assembly = LoadAssembly(path);
                _loadedAssemblies[path] = assembly;
                loaded.Add(assembly);
            }
        }

        if (builder != null)
        {
            foreach (var type in loaded.SelectMany(GetDatabaseServiceProviderTypes))
                builder.RegisterType(type).AsSelf().As<IDatabaseServiceProvider>();
        }
        return loaded;
    }

    /// <summary>
    /// An assembly that the application itself references (and so may have loaded already) is
    /// taken from the application, so that its types stay one; any other from the plugin folder.
    /// </summary>
    private static Assembly LoadAssembly(string path)
    {
        var name = AssemblyName.GetAssemblyName(path);
        try
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name.Name!));
        }
        catch (FileNotFoundException)
        {
            return Assembly.LoadFrom(path);
        }
    }

    public static IEnumerable<Type> GetDatabaseServiceProviderTypes(Assembly assembly)
    {
        return assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IDatabaseServiceProvider).IsAssignableFrom(t))
            .Where(t => t.GetCustomAttributes<DatabaseServiceProviderAttribute>().Any());
    }
}
