/*
 * Registers every plugin service as a singleton in the plugin's service collection, so each type
 * has one instance shared by all requests resolved from that provider.
 */
using CyveTor.Server.Plugins.Zoom.Authentication;
using CyveTor.Server.Plugins.Zoom.DataAccess;
using CyveTor.Server.Plugins.Zoom.Settings;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Zoom;

public class ZoomPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<ConnectionProvider>();
		services.AddSingleton<ActivityReader>();
		services.AddSingleton<DataAccessApi>();
		services.AddSingleton<ServerAuthenticationService>();
		services.AddSingleton<AuthenticationApi>();
		services.AddSingleton<AuthenticationService>();
		// Built with the route segment "zoom", which matches Urls.PluginRoot and the controller
		// route.
		services.AddSingleton(new ConnectionUrls("zoom"));
		services.AddSingleton<SettingsService>();
		services.AddSingleton<AuthenticationSessionService>();
		services.AddSingleton<GarbageCollector>();
		services.AddSingleton<ServerAuthenticationSessionService>();
		services.AddSingleton<DataProvider>();
		services.AddSingleton<AccessTokenCache>();
	}
}
