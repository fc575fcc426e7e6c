/*
 * Loads plugin assemblies for a set of service types and wires them into the running server. The
 * assemblies are registered as service providers, started as plugins, added to MVC as application
 * parts, and then a change notification is raised. The plugin service provider and the application
 * part manager are both optional. When either is null, its step is skipped and the remaining steps
 * still run.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Microsoft.AspNetCore.Mvc.ApplicationParts;

namespace Oblatix.CyveTor.Server.Plugins
{
    public class PluginLoadService
    {
        private readonly ServiceProviderService _serviceProviderService;
        private readonly ApplicationPartManager? _applicationPartManager;
        private readonly PluginActionDescriptorChangeProvider _changeProvider;
        private readonly PluginServiceProvider? _pluginServiceProvider;


        public PluginLoadService(ServiceProviderService serviceProviderService,
            PluginActionDescriptorChangeProvider changeProvider,
            ApplicationPartManager? applicationPartManager = null,
            PluginServiceProvider? pluginServiceProvider = null)
        {
            _pluginServiceProvider = pluginServiceProvider;
            _serviceProviderService = serviceProviderService;
            _applicationPartManager = applicationPartManager;
            _changeProvider = changeProvider;
        }

        public void LoadPlugins(string[] serviceTypes)
        {
            // ToArray enumerates the loaded assemblies once, so the same array feeds both plugin
            // start-up and MVC part registration.
            var loadedAssemblies = _serviceProviderService.LoadAndRegisterServiceProviders(null, serviceTypes).ToArray();
            // Server plugins get their services and their [Plugin] class here.
            _pluginServiceProvider?.StartPlugins(loadedAssemblies);

            if (_applicationPartManager != null)
            {
                loadedAssemblies
                    .Each(assembly => _applicationPartManager.ApplicationParts.Add(new AssemblyPart(assembly)));

            }

            _changeProvider.NotifyChanged();
        }
    }
}
