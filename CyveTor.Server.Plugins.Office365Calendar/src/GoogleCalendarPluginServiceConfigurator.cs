/*
 * Registers the plugin's services, each as a singleton, so every consumer resolving from this
 * collection shares one instance of each type.
 */
using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using CyveTor.Server.Plugins.Office365Calendar.DataAccess;
using Oblatix.CyveTor.Server.Plugins.Connections;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using CyveTor.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Office365Calendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<AuthenticationService>();
        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<AuthenticationApi>();
        services.AddSingleton<ServerAuthenticationService>();
        services.AddSingleton<ServerAuthenticationSessionService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<DataProvider>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<GarbageCollector>();
        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<ActivityReader>();
        // ConnectionUrls is added as a ready-made instance built with "office365calendar", the
        // same text as Urls.PluginRoot that forms the controller's route.
        services.AddSingleton(new ConnectionUrls("office365calendar"));
        services.AddSingleton<AccessTokenCache>();
    }
}
