using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// Starts the server plugins among loaded assemblies: their IServiceConfigurator classes fill the
/// plugin's own services (observers of PluginServicesRegistering add theirs), which are built into
/// a child scope of the server's container, so that plugin services also get the server's; then
/// the plugin's [Plugin] classes are created once from that scope. Gives each plugin's provider by
/// the plugin id of its plugin.json.
/// </summary>
public class PluginServiceProvider : IPluginServiceProvider, IDisposable
{
    private readonly PluginManager _pluginManager;
    private readonly ILifetimeScope _hostScope;
    private readonly Dictionary<string, ILifetimeScope> _pluginScopes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<object> _plugins = new();
    private readonly IObserver<PluginServicesRegistering> _registering;
    private readonly ILogger<PluginServiceProvider> _logger;

    public PluginServiceProvider(PluginManager pluginManager, ILifetimeScope hostScope,
        IObserver<PluginServicesRegistering> registering, ILogger<PluginServiceProvider> logger)
    {
        _pluginManager = pluginManager;
        _hostScope = hostScope;
        _registering = registering;
        _logger = logger;
    }

    public IServiceProvider? GetServiceProvider(string pluginId)
    {
        lock (_pluginScopes)
            return _pluginScopes.TryGetValue(pluginId, out var scope) ? scope.Resolve<IServiceProvider>() : null;
    }

    /// <summary>
    /// A plugin that fails to start is logged and left out; the server and the other plugins go on.
    /// </summary>
    public void StartPlugins(IEnumerable<Assembly> assemblies)
    {
        var installed = _pluginManager.GetInstalledPlugins();
        foreach (var assembly in assemblies)
        {
            try
            {
                StartPlugin(assembly, installed);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Plugin {Assembly} could not be started", assembly.GetName().Name);
            }
        }
    }

    private void StartPlugin(Assembly assembly, InstalledPlugin[] installed)
    {
        {
            var types = assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }).ToArray();
            var configurators = types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)).ToArray();
            var pluginTypes = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null).ToArray();
            if (configurators.Length == 0 && pluginTypes.Length == 0)
                return;

            var plugin = installed.FirstOrDefault(p =>
                string.Equals(Path.GetFileNameWithoutExtension(p.Spec.Assembly), assembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"No installed plugin has the assembly {assembly.GetName().Name}.");

            var services = new ServiceCollection();
            services.AddSingleton(new PluginContext(plugin.Spec, plugin.RootDir));
            foreach (var configurator in configurators)
                ((IServiceConfigurator)Activator.CreateInstance(configurator)!).ConfigureServices(services);

            _registering.OnNext(new PluginServicesRegistering(plugin.Spec.Id, services));

            var scope = _hostScope.BeginLifetimeScope(builder => builder.Populate(services));
            var provider = scope.Resolve<IServiceProvider>();
            try
            {
                foreach (var pluginType in pluginTypes)
                    _plugins.Add(ActivatorUtilities.CreateInstance(provider, pluginType));
            }
            catch
            {
                scope.Dispose();
                throw;
            }
            lock (_pluginScopes)
                _pluginScopes[plugin.Spec.Id] = scope;
        }
    }

    public void Dispose()
    {
        lock (_pluginScopes)
        {
            foreach (var scope in _pluginScopes.Values)
                scope.Dispose();
            _pluginScopes.Clear();
        }
    }
}
