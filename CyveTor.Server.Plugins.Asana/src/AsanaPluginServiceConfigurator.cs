/*
 * Adds every Asana plugin service to the container as a singleton, so the controller, the plugin
 * constructor and the services themselves share one instance of each for the container's lifetime.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using CyveTor.Server.Plugins.Asana.Authentication;
using CyveTor.Server.Plugins.Asana.DataAccess;
using CyveTor.Server.Plugins.Asana.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Asana;

public class AsanaPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ConnectionProvider>();

        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<AuthenticationApi>();
        services.AddSingleton<ServerAuthenticationService>();
        services.AddSingleton<ServerAuthenticationSessionService>();

        services.AddSingleton<SettingsService>();

        // ConnectionUrls is built from the same root segment as the controller's route, which
        // keeps generated endpoints such as the redirect URI aligned with the routes that serve
        // them.
        services.AddSingleton(new ConnectionUrls(Urls.PluginRoot));

        // As a singleton, the token cache is shared by every caller of AuthenticationService.
        services.AddSingleton<AccessTokenCache>();
        services.AddSingleton<AuthenticationService>();

        services.AddSingleton<DataProvider>();
        services.AddSingleton<DataAccessApi>();

        services.AddSingleton<AsanaStartingTagsReader>();

        services.AddSingleton<AsanaTagCombinationsUpdater>();
        services.AddSingleton<TagCombinationsCache>();
        services.AddSingleton<AsanaTagCombinationsScheduler>();

        services.AddSingleton<AsanaTagSource>();
    }
}
