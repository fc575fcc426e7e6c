using CyveTor.Tests.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The Asana plugin (G7-G8) in the whole server, against the Asana stand-in: the administrator connects
/// (configuration, sign-in, a workspace and the settings) and connects as a user; the workspace's tasks
/// become tag combinations.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class AsanaPluginTests(PluginRun run) : IClassFixture<PluginRun>
{
    [Fact]
    public async Task The_administrator_connects_Asana_and_its_workspace_and_settings_are_kept()
    {
        await run.ConnectAsanaAsync();

        var form = await run.UiAsync(HttpMethod.Get, "ui-api/asana/settings");
        JToken Field(string id) => form["fields"]!.Single(f => (string?)f["id"] == id);
        Assert.Equal(["ann@example.com"], Field("adminUser")["values"]!.Values<string>());
        Assert.Equal(["Acme", "Other"], Field("selectedWorkspace")["options"]!.Select(o => (string?)o["name"]));
        Assert.Equal("9", (string?)Field("selectedWorkspace")["value"]);
        Assert.True((bool)Field("assigned")["value"]!);
    }

    [Fact]
    public async Task Open_tasks_assigned_to_the_user_in_the_workspace_become_tag_combinations()
    {
        await run.ConnectAsanaAsync();

        // Not the unassigned task, the one completed long ago, nor the other workspace's.
        await run.TagCombinationsAsync("Asana, Mobile, Push notifications #44", "Asana, Website, Design header #41");
    }
}
