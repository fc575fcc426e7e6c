using System.Net;
using Newtonsoft.Json.Linq;
using CyveTor.Tests.Storage;
using Xunit;

namespace CyveTor.Tests.Api;

/// <summary>
/// The desktop clients' API (C1-C12) as a signed-in client uses it, over HTTP against the whole
/// server and its PostgreSQL database.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class ClientApiTests(ApiServer server) : ClientApiTests<ApiServer>(server);

/// <summary>
/// The same against a server started with no database settings: the default database, SQLite.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class ClientApiTestsOverSqlite(ClientApiTestsOverSqlite.SqliteApiServer server) : ClientApiTests<ClientApiTestsOverSqlite.SqliteApiServer>(server)
{
    public sealed class SqliteApiServer : ApiServer
    {
        protected override string Provider => PostgreSqlTestDatabase.Sqlite;
    }
}

public abstract class ClientApiTests<TServer> : IClassFixture<TServer> where TServer : ApiServer
{
    private const string TagSchema = """{"name":"CyveTor/Tags","version":"1.0.0.0","baseSchema":{"name":"CyveTor/Generic/GroupList","version":"1.0.0.0"}}""";
    private readonly ApiServer _server;

    protected ClientApiTests(TServer server) => _server = server;

    private async Task<JToken> CreateTagTimelineAsync(string key, string environmentId = "env-1") =>
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines",
            $$"""{"timelineKey":"{{key}}","name":"Tags","schema":{{TagSchema}}}""", environmentId: environmentId));

    /// <summary>A tag, its combination and two activities tagged with it, after the given change.</summary>
    private static string TagAndTwoActivities(string? expectedLastChangeId) =>
        "{\"schema\":" + TagSchema + ",\"expectedLastChangeId\":" + (expectedLastChangeId == null ? "null" : $"\"{expectedLastChangeId}\"") + """
        ,"changes":[
          {"changeId":"1-11","changeType":"New","entityId":1,"entityType":"Group","newValues":{"key":"Project A","name":"Project A"}},
          {"changeId":"2-22","changeType":"New","entityId":2,"entityType":"GroupList","newValues":{"groupIds":[1]}},
          {"changeId":"3-33","changeType":"New","entityId":3,"entityType":"Activity","newValues":{"groupListId":2,"timeInterval":{"start":"2026-12-10T09:00:00+01:00","duration":3600}}},
          {"changeId":"4-44","changeType":"New","entityId":4,"entityType":"Activity","newValues":{"groupListId":2,"timeInterval":{"start":"2026-12-10T11:00:00+01:00","duration":1800}}}]}
        """;

    [Fact]
    public async Task TheApiHomeLinksTheResourcesForBothVersions()
    {
        var v3 = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api"));
        Assert.Contains(v3["links"]!, l => (string?)l["rel"] == "cyvetor/availabletagcombinationlist");
        var v2 = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api", accept: ApiServer.V2));
        Assert.Contains(v2["links"]!, l => (string?)l["rel"] == "cyvetor/timelines");
    }

    [Fact]
    public async Task TimelinesAreCreatedListedReadAndDeletedAndAKeyIsTakenOnce()
    {
        var created = await CreateTagTimelineAsync("c2-1");
        Assert.Equal("CyveTor/Tags", (string?)created["schema"]!["name"]);
        Assert.Equal(HttpStatusCode.Conflict, (await _server.SendAsync(HttpMethod.Post, "api/timelines",
            $$"""{"timelineKey":"c2-1","name":"Tags","schema":{{TagSchema}}}""")).StatusCode);

        var list = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines"));
        Assert.Contains(list["timelines"]!, t => (string?)t["timelineKey"] == "c2-1");
        Assert.Equal("c2-1", (string?)(await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines/c2-1")))["timelineKey"]);

        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Delete, "api/timelines/c2-1"));
        Assert.Equal(HttpStatusCode.NotFound, (await _server.SendAsync(HttpMethod.Get, "api/timelines/c2-1")).StatusCode);
    }

    [Fact]
    public async Task ARepublishWithAnUnknownSchemaOrTypeKeepsTheOldTimeline()
    {
        await CreateTagTimelineAsync("c2-2");
        Assert.Equal((HttpStatusCode)422, (await _server.SendAsync(HttpMethod.Post, "api/timelines", """{"timelineKey":"c2-2","name":"Tags","republish":true}""")).StatusCode);
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines/c2-2"));
        Assert.Equal((HttpStatusCode)422, (await _server.SendAsync(HttpMethod.Post, "api/timelines",
            """{"timelineKey":"c2-2","name":"Tags","timelineType":{"typeName":"Unknown","genericTypeName":"Unknown"},"clientEnvironment":{"databaseId":"env-1"}}""", ApiServer.V2)).StatusCode);
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines/c2-2"));
    }

    [Fact]
    public async Task UploadedChangesAreReadBackAsChangesAndActivitiesAndAStaleUploadIsRefused()
    {
        await CreateTagTimelineAsync("c4-1");
        var uploaded = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines/c4-1/changes", TagAndTwoActivities(null)));
        Assert.Equal("4-44", (string?)uploaded["lastChangeId"]);

        // A client that has not seen the last change may not add more.
        var stale = await _server.SendAsync(HttpMethod.Post, "api/timelines/c4-1/changes", TagAndTwoActivities("2-22"));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);

        var after = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines/c4-1/changes?afterChangeId=2-22"));
        Assert.Equal(["3-33", "4-44"], after["changes"]!.Select(c => (string)c["changeId"]!));

        // The activities are read from the report, which follows the change log.
        JToken[] activities = [];
        for (var i = 0; i < 50 && activities.Length < 2; i++, await Task.Delay(100))
            activities = (await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get,
                    "api/timelines/c4-1/activities?fromTime=2026-12-10T00:00:00%2B01:00&toTime=2026-12-11T00:00:00%2B01:00")))["entities"]!
                .Where(e => (string?)e["entityType"] == "Activity").ToArray();
        Assert.Equal([3, 4], activities.Select(a => (int)a["entityId"]!).Order());
        Assert.All(activities, a => Assert.Equal("Project A", (string?)a["values"]!["name"]));

        // The client deletes one, naming the last change it saw, in its media type with a charset.
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Delete, "api/timelines/c4-1/activities/3", """{"expectedLastChangeId":"4-44"}"""));
    }

    [Fact]
    public async Task APropertyIsSetWithTheTimelinesTimestampAndRefusedWithout()
    {
        var timeline = await CreateTagTimelineAsync("c6-1");
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.SendAsync(HttpMethod.Post, "api/timelines/c6-1/properties",
            """{"properties":[{"name":"color","value":"red"}]}""")).StatusCode);
        var updated = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines/c6-1/properties",
            $$"""{"timestamp":"{{timeline["timestamp"]}}","properties":[{"name":"color","value":"red"}]}"""));
        Assert.Contains(updated["properties"]!, p => (string?)p["name"] == "color" && (string?)p["value"] == "red");
    }

    [Fact]
    public async Task ALegacyDeviceCreatesATimelineUploadsActivityUpdatesByKeyAndReadsThemBack()
    {
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines",
            """{"timelineKey":"c5-1","name":"Tags","timelineType":{"typeName":"CyveTor/Tags","genericTypeName":"CyveTor/Generic/GroupList"},"clientEnvironment":{"databaseId":"env-5"},"updateState":{"updateKey":"k0"}}""",
            accept: ApiServer.V2));
        const string upload = """
            {"timelineKey":"c5-1","currentUpdateKey":"k0","newUpdateKey":"k1","clientEnvironment":{"databaseId":"env-5"},
             "groups":[{"groupId":"g1","displayName":"Project A","displayKey":"Project A"}],
             "groupLists":[{"groupListId":"gl1","groupIds":["g1"]}],
             "activities":[{"activityId":"a1","groupListId":"gl1","startTime":"2026-12-10T09:00:00+01:00","endTime":"2026-12-10T10:00:00+01:00"}]}
            """;
        var state = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines/c5-1/activityUpdates", upload, ApiServer.V2));
        Assert.Equal("k1", (string?)state["updateKey"]);
        // The same upload again carries an update key the server no longer expects.
        Assert.Equal(HttpStatusCode.Conflict, (await _server.SendAsync(HttpMethod.Post, "api/timelines/c5-1/activityUpdates", upload, ApiServer.V2)).StatusCode);

        JToken activities = new JArray();
        for (var i = 0; i < 50 && !activities.Any(); i++, await Task.Delay(100))
            activities = (await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get,
                "api/timelines/c5-1/activities?fromTime=2026-12-10T00:00:00%2B01:00&toTime=2026-12-11T00:00:00%2B01:00", accept: ApiServer.V2)))["activities"]!;
        Assert.Equal(DateTimeOffset.Parse("2026-12-10T10:00:00+01:00").UtcDateTime, ((DateTimeOffset)activities.Single()["endTime"]!).UtcDateTime);
        // The device reads its own source ids back, not the server's entity ids.
        Assert.Equal(("a1", "gl1"), ((string?)activities.Single()["activityId"], (string?)activities.Single()["groupListId"]));
    }

    [Fact]
    public async Task TheTagCombinationListIsSavedAndReadBack()
    {
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/tagCombinationList",
            """{"tagCombinations":["Project A, Design","Project B"],"links":[]}"""));
        var list = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/tagCombinationList"));
        Assert.Equal(["Project A, Design", "Project B"], list["tagCombinations"]!.Select(t => (string)t!));
    }

    [Fact]
    public async Task AvailableTagCombinationsAndClientSettingsCarryAnETagThatAnswers304()
    {
        var available = await _server.SendAsync(HttpMethod.Get, "api/availabletagcombinationlist");
        await ApiServer.ReadAsync(available);
        var etag = available.Headers.ETag!.ToString();
        Assert.Equal(HttpStatusCode.NotModified, (await _server.SendAsync(HttpMethod.Get, "api/availabletagcombinationlist", ifNoneMatch: etag)).StatusCode);

        var settings = await _server.SendAsync(HttpMethod.Get, "api/clientsettings");
        await ApiServer.ReadAsync(settings);
        var settingsEtag = settings.Headers.GetValues("CyveTor-Env-ClientSettings-ETag").Single();
        Assert.Equal(HttpStatusCode.NotModified, (await _server.SendAsync(HttpMethod.Get, "api/clientsettings", ifNoneMatch: settingsEtag)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _server.SendAsync(HttpMethod.Get, "api/clientsettings", ifNoneMatch: "\"other\"")).StatusCode);

        // Blurring that the administrator turns on reaches the clients as new settings.
        using (var updater = await _server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("screenshots.blur", true);
            await updater.CommitAsync();
        }
        Assert.Contains("blurScreenshots", (await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/clientsettings", ifNoneMatch: settingsEtag))).ToString());
    }

    [Fact]
    public async Task TheClientStateIsTakenFromBothVersions()
    {
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/clientState",
            """{"stopwatchState":{"startTime":"2026-12-13T09:00:00+01:00","tags":"Project A"}}"""));
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Put, "api/clientState",
            """{"clientEnvironment":{"databaseId":"env-2"},"stopwatchState":{"startTime":"2026-12-13T09:00:00+01:00","tags":"Project A"}}""",
            accept: ApiServer.V2));
    }

    [Fact]
    public async Task EnvironmentsAreListedAndATimelineMovesToTheRequestingDevice()
    {
        await CreateTagTimelineAsync("c12-1", environmentId: "env-old");
        var environments = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/environments"));
        Assert.Contains(environments["environments"]!, e => (string?)e["environment"]!["environmentId"] == "env-old");

        var moved = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/environments",
            """{"replaceEnvironmentId":"env-old"}""", environmentId: "env-new"));
        Assert.Equal("env-new", (string?)moved["environment"]!["environmentId"]);
        var timeline = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines/c12-1"));
        Assert.Equal("env-new", (string?)timeline["homeEnvironment"]!["environmentId"]);

        // Nothing of the caller's stands on an unknown environment.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.SendAsync(HttpMethod.Post, "api/environments", """{"replaceEnvironmentId":"env-none"}""")).StatusCode);
    }
}
