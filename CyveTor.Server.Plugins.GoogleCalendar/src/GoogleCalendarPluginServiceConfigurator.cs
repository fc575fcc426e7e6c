/*
 * Registers the plugin's services, each as a singleton, so one instance of each is shared by all
 * callers of the plugin's container. ConnectionUrls is the one registered as a ready-made
 * instance, built on the plugin root segment from Urls.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using CyveTor.Server.Plugins.GoogleCalendar.Authentication;
using CyveTor.Server.Plugins.GoogleCalendar.DataAccess;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.GoogleCalendar;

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
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<GarbageCollector>();
        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<ActivityReader>();
        services.AddSingleton(new ConnectionUrls(Urls.PluginRoot));
        services.AddSingleton<AccessTokenCache>();
    }
}

public class Urls
{
    /// <summary>
    /// Same segment as the one in the controller's route ui-api/googlecalendar.
    /// </summary>
    public const string PluginRoot = "googlecalendar";
}
