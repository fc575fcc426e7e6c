/*
 * Listens for plugin service registrations and adds a transient ITagCombinationStore implemented
 * by TagCombinationStore to each plugin's services. Nothing is registered until
 * ObservePluginRegistrations is called, and Dispose ends the subscription.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationPluginStoreObserver : IDisposable
{
        private readonly IObservable<PluginServicesRegistering> _pluginServicesRegisteringObservable;
        private IDisposable? _pluginServicesRegisteringSubscription;

        public TagCombinationPluginStoreObserver(IObservable<PluginServicesRegistering> pluginServicesRegisteringObservable)
        {
                _pluginServicesRegisteringObservable = pluginServicesRegisteringObservable;
        }

        public void ObservePluginRegistrations()
        {
                // The ??= keeps the first subscription, so repeated calls never subscribe twice.
                _pluginServicesRegisteringSubscription ??= _pluginServicesRegisteringObservable.Subscribe(OnPluginServicesRegistering);
        }

        public void OnPluginServicesRegistering(PluginServicesRegistering pluginServicesRegistering)
        {
                // Transient, so every resolution builds a new store bound to that plugin's
                // context.
                pluginServicesRegistering.Services.AddTransient<ITagCombinationStore, TagCombinationStore>();
        }

        public void Dispose()
        {
                _pluginServicesRegisteringSubscription?.Dispose();
        }
}
