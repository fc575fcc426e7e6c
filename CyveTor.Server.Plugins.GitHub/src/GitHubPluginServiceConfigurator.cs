using CyveTor.Server.Plugins.GitHub.Authentication;
using CyveTor.Server.Plugins.GitHub.DataAccess;
using CyveTor.Server.Plugins.GitHub.Settings;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace CyveTor.Server.Plugins.GitHub;

/// <summary>
/// The GitHub plugin's own services, all single instances; its links are under ui-api/github.
/// </summary>
public class GitHubPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(new ConnectionUrls("github"));
        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<GitHubStartingTagsReader>();

        services.AddSingleton<AuthenticationApi>();
        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<ServerAuthenticationService>();
        services.AddSingleton<ServerAuthenticationSessionService>();

        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<DataProvider>();
        services.AddSingleton<TagCombinationsCache>();
        services.AddSingleton<GitHubTagSource>();
        services.AddSingleton<GitHubTagCombinationsUpdater>();
        services.AddSingleton<GitHubTagCombinationsScheduler>();
    }
}
