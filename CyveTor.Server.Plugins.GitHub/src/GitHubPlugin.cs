using CyveTor.Server.Plugins.GitHub.DataAccess;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.GitHub;

/// <summary>
/// Created once by the host when the plugin loads: registers the GitHub connection, issue tag
/// source, tag scheduler and starting-tags reader under the plugin id.
/// </summary>
[Plugin]
public class GitHubPlugin
{
    public static readonly string Id = "CyveTor.Server.GitHub";
    public static readonly string IconName = "github.svg";

    public GitHubPlugin(ConnectionRegistry connectionRegistry,
        TagSourceRegistry tagSourceRegistry,
        PluginSchedulerRegistry pluginSchedulerRegistry,
        StartingTagsValidator startingTagsValidator,
        ConnectionProvider connectionProvider,
        GitHubTagSource tagSource,
        GitHubTagCombinationsScheduler tagCombinationsScheduler,
        GitHubStartingTagsReader startingTagsReader)
    {
        connectionRegistry.Register(Id, connectionProvider);
        tagSourceRegistry.Register(Id, tagSource);
        pluginSchedulerRegistry.Register(Id, tagCombinationsScheduler);
        startingTagsValidator.Register(Id, startingTagsReader);
    }
}
