using System.Net;
using System.Text.Json.Nodes;
using CyveTor.Tests.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The server with the Jira and Asana plugins, and the stand-in with two projects and their issues or tasks
/// in each; the server's addresses of both point at the stand-in.
/// </summary>
public sealed class PluginRun : PluginServer
{
    private Task? _jiraConnected;
    private Task? _asanaConnected;

    public string JiraUrl => StandInUrl + "/jira";

    protected override string[] ServerPlugins => ["Server.Jira", "Server.Asana"];

    protected override Dictionary<string, object> MoreSettings => new()
    {
        ["jira"] = new Dictionary<string, object> { ["authUrl"] = JiraUrl, ["apiUrl"] = JiraUrl },
        ["asana"] = new Dictionary<string, object> { ["authUrl"] = StandInUrl + "/asana", ["apiUrl"] = StandInUrl + "/asana/api/1.0" },
    };

    protected override string StandInData => $$"""
        {"jira": {"cloudId": "cloud-7",
          "users": [{"accountId": "acc-1", "displayName": "Ann", "emailAddress": "ann@example.com"}],
          "projects": [{"id": "1", "key": "ABC", "name": "Alpha"}, {"id": "2", "key": "XYZ", "name": "Xylo"}],
          "issues": [
            {"id": "11", "key": "ABC-1", "summary": "Login page", "project": "ABC", "assignee": "acc-1", "created": "{{Today}}T01:00:00Z", "updated": "{{Today}}T01:00:00Z"},
            {"id": "12", "key": "ABC-2", "summary": "Old bug", "project": "ABC", "created": "2026-01-01T00:00:00Z", "updated": "2026-01-01T00:00:00Z", "resolved": "2026-01-01T00:00:00Z"},
            {"id": "21", "key": "XYZ-1", "summary": "Report export", "project": "XYZ", "created": "{{Today}}T02:00:00Z", "updated": "{{Today}}T02:00:00Z"}] },
         "asana": {"users": [{"gid": "501", "name": "Ann", "email": "ann@example.com"}],
          "workspaces": [{"gid": "9", "name": "Acme"}, {"gid": "8", "name": "Other"}],
          "projects": [{"gid": "31", "name": "Website", "workspace": "9"}, {"gid": "32", "name": "Mobile", "workspace": "9"}, {"gid": "33", "name": "Elsewhere", "workspace": "8"}],
          "tasks": [
            {"gid": "41", "name": "Design header", "project": "31", "assignee": "501", "modified_at": "{{Today}}T01:00:00Z"},
            {"gid": "42", "name": "Fix menu, links", "project": "31", "modified_at": "{{Today}}T01:00:00Z"},
            {"gid": "43", "name": "Done long ago", "project": "32", "assignee": "501", "completed_at": "2026-01-01T00:00:00Z", "modified_at": "2026-01-01T00:00:00Z"},
            {"gid": "44", "name": "Push notifications", "project": "32", "assignee": "501", "modified_at": "{{Today}}T01:00:00Z"},
            {"gid": "45", "name": "Not ours", "project": "33", "assignee": "501", "modified_at": "{{Today}}T01:00:00Z"}] } }
        """;

    private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

    /// <summary>The administrator's Jira connection with its settings (time copied to Jira), then the user's.</summary>
    public Task ConnectJiraAsync() => _jiraConnected ??= DoConnectJiraAsync();

    /// <summary>The administrator's Asana connection with its settings (the first workspace, assigned tasks only), then the user's.</summary>
    public Task ConnectAsanaAsync() => _asanaConnected ??= DoConnectAsanaAsync();

    private async Task DoConnectJiraAsync()
    {
        await UiAsync(HttpMethod.Post, "ui-api/jira/configure", new { clientId = "app-1", clientSecret = "secret-1" });
        Assert.EndsWith("/jira/settings", await SignInAsync(await UiAsync(HttpMethod.Get, "ui-api/jira/adminConnect")));
        await UiAsync(HttpMethod.Post, "ui-api/jira/settings", new { startingTags = "Jira", showResolved = false, resolvedWithinDays = 30, assigned = false, syncToJira = true });
        Assert.EndsWith("/my-connections", await SignInAsync(await UiAsync(HttpMethod.Get, "ui-api/jira/getoauthuri")));
    }

    private async Task DoConnectAsanaAsync()
    {
        await UiAsync(HttpMethod.Post, "ui-api/asana/configure", new { clientId = "app-2", clientSecret = "secret-2" });
        Assert.EndsWith("/asana/settings", await SignInAsync(await UiAsync(HttpMethod.Get, "ui-api/asana/adminConnect")));
        var form = await UiAsync(HttpMethod.Get, "ui-api/asana/settings");
        var workspace = form["fields"]!.Single(f => (string?)f["id"] == "selectedWorkspace")["options"]!.First();
        Assert.Equal("Acme", (string?)workspace["name"]);
        await UiAsync(HttpMethod.Post, "ui-api/asana/settings", new { selectedWorkspace = (string?)workspace["value"], showClosed = false, assigned = true, startingTags = "Asana" });
        Assert.EndsWith("/my-connections", await SignInAsync(await UiAsync(HttpMethod.Get, "ui-api/asana/getoauthuri")));
    }
}

/// <summary>
/// The Jira plugin (G3-G6) in the whole server, against the Jira stand-in: the administrator connects
/// (configuration, Atlassian sign-in, settings) and connects as a user; issues become tag combinations;
/// tagged time is copied to worklogs; the sync is reported.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class JiraPluginTests(PluginRun run) : IClassFixture<PluginRun>
{

    [Fact]
    public async Task The_administrator_connects_Jira_and_its_settings_are_kept()
    {
        await run.ConnectJiraAsync();

        var form = await run.UiAsync(HttpMethod.Get, "ui-api/jira/settings");
        Assert.Equal(["ann@example.com"], form["fields"]!.Single(f => (string?)f["id"] == "adminUser")["values"]!.Values<string>());
        Assert.True((bool)form["fields"]!.Single(f => (string?)f["id"] == "syncToJira")["value"]!);
        Assert.Equal("Jira", (string?)form["fields"]!.Single(f => (string?)f["id"] == "startingTags")["value"]);
    }

    [Fact]
    public async Task Open_issues_of_the_projects_become_tag_combinations()
    {
        await run.ConnectJiraAsync();

        await run.TagCombinationsAsync("Jira, Alpha, Login page #ABC-1", "Jira, Xylo, Report export #XYZ-1");
    }

    [Fact]
    public async Task Tagged_time_is_copied_to_worklogs_once_and_the_sync_is_reported()
    {
        await run.ConnectJiraAsync();
        foreach (var (tag, from, hours) in new[] { ("Jira, Alpha, Login page #ABC-1", 8, 1.5), ("Jira, Xylo, Report export #XYZ-1", 11, 0.5) })
        {
            var start = new DateTimeOffset(DateTime.Today.AddHours(from));
            await run.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
            {
                tagCombination = tag, isBillable = false, date = DateTime.Today.ToString("yyyy-MM-dd"),
                timeIntervals = new[] { new { fromMilliSeconds = start.ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(hours).ToUnixTimeMilliseconds() } },
            });
        }

        // The second sync finds the worklogs that the first wrote as its own, and writes none.
        await run.UiAsync(HttpMethod.Get, "ui-api/jira/sync");
        await run.UiAsync(HttpMethod.Get, "ui-api/jira/sync");

        Assert.Equal([(5400, true)], await WorklogsAsync("ABC-1"));
        Assert.Equal([(1800, true)], await WorklogsAsync("XYZ-1"));
        var report = Assert.Single((await run.UiAsync(HttpMethod.Get, "ui-api/jira/reports"))["reports"]!.ToArray());
        Assert.Equal((2, 0), ((int)report["numberOfItems"]!, (int)report["numberOfErrors"]!));
        var items = (await run.UiAsync(HttpMethod.Get, $"ui-api/jira/reportItems?id={report["reportId"]}"))["reportItems"]!;
        Assert.Equal([("ABC-1", 5400), ("XYZ-1", 1800)],
            items.Select(i => ((string)i["timeEntryEntityName"]!, (int)i["newDurationInSeconds"]!)).Order());
        Assert.All(items, i => Assert.Equal("Ann (acc-1)", (string?)i["connectionUsername"]));
    }

    /// <summary>An issue's worklogs at the stand-in: their duration, and whether they carry the server's mark.</summary>
    private async Task<(int Seconds, bool Marked)[]> WorklogsAsync(string issueKey)
    {
        using var browser = await PluginServer.StandInClientAsync($"{run.JiraUrl}/authorize", $"{run.JiraUrl}/oauth/token");
        var worklogs = JsonNode.Parse(await browser.GetStringAsync($"{run.JiraUrl}/ex/jira/cloud-7/rest/api/3/issue/{issueKey}/worklog?expand=properties"))!;
        return worklogs["worklogs"]!.AsArray()
            .Select(w => ((int)w!["timeSpentSeconds"]!, w["properties"]!.AsArray().Any(p => (string?)p!["key"] == "CyveTor" && (bool?)p["value"]?["value"] == true)))
            .ToArray();
    }
}

/// <summary>
/// The scheduled Jira sync, with no restart after the administrator saved the settings, copies the time of
/// another connected user (Bob, active under the trial).
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class JiraScheduledSyncTests(PluginRun run) : IClassFixture<PluginRun>
{
    [Fact]
    public async Task The_sync_scheduled_by_the_settings_copies_another_users_time()
    {
        await run.StoreTrialAsync(run.Client.BaseAddress!.ToString());
        // The administrator configures Jira and saves its settings, without a connection of his own.
        await run.UiAsync(HttpMethod.Post, "ui-api/jira/configure", new { clientId = "app-1", clientSecret = "secret-1" });
        Assert.EndsWith("/jira/settings", await run.SignInAsync(await run.UiAsync(HttpMethod.Get, "ui-api/jira/adminConnect")));
        await run.UiAsync(HttpMethod.Post, "ui-api/jira/settings", new { startingTags = "Jira", showResolved = false, resolvedWithinDays = 30, assigned = false, syncToJira = true });
        run.Client.DefaultRequestHeaders.Authorization = new("Bearer", (await run.AddUserAsync("bob@example.com", "Bob", "Bob-Pass-123")).Token);
        Assert.EndsWith("/my-connections", await run.SignInAsync(await run.UiAsync(HttpMethod.Get, "ui-api/jira/getoauthuri")));
        var start = new DateTimeOffset(DateTime.Today.AddHours(8));
        await run.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
        {
            tagCombination = "Jira, Alpha, Login page #ABC-1", isBillable = false, date = DateTime.Today.ToString("yyyy-MM-dd"),
            timeIntervals = new[] { new { fromMilliSeconds = start.ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(1.5).ToUnixTimeMilliseconds() } },
        });

        // The sync runs a minute after the settings were saved.
        const string written = "POST /jira/ex/jira/cloud-7/rest/api/2/issue/ABC-1/worklog 201";
        for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until && !run.StandInAnswers.Contains(written);)
            await Task.Delay(500);
        Assert.Contains(written, run.StandInAnswers);
    }
}
