using System.Net;
using System.Text;
using CyveTor.Tests.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Reporting;

/// <summary>
/// The whole server with two users (the administrator and Bob, active under the trial) who each
/// uploaded computer usage, application, document and tag timelines for one Monday through the
/// client API: 9:00-12:00 at the computer, away from 10:00 to 10:30, Word (9:00-10:00) then Outlook
/// (10:30-12:00), tagged "Project A" (with a colour) then "Project B" (without).
/// </summary>
public sealed class TwoUsersReportServer : IAsyncLifetime
{
    public const string Monday = "2026-12-07";
    public ApiServer Server { get; } = new();
    public string BobToken { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        // As the setup wizard stores the trial (the licensing key of the global client settings) and
        // the server's address, which the set-password links of new users need.
        await Server.StoreTrialAsync(Server.Client.BaseAddress!.ToString());
        BobToken = (await Server.AddUserAsync("bob@example.com", "Bob", "Bob-Pass-123")).Token;

        await UploadDayAsync("ann", null);
        await UploadDayAsync("bob", BobToken);
        // The reports follow the change logs: wait until both users' work time is reported.
        for (var i = 0; i < 100 && (await UiAsync("TotalHoursRequest", Range(new { groupBy = 2 })))["items"]!.Count(r => (int?)r["totalWorkTime"] > 0) < 2; i++)
            await Task.Delay(100);
    }

    public Task DisposeAsync() => Server.DisposeAsync();

    /// <summary>A UI request as the web app posts it, with the client's time.</summary>
    public async Task<JToken> UiAsync(string request, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/" + request)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"),
        };
        message.Headers.Add("Client-Time", DateTimeOffset.Now.ToString("o"));
        var response = await Server.Client.SendAsync(message);
        if (response.Content.Headers.ContentType?.MediaType is "application/json")
            return await ApiServer.ReadAsync(response, expected);
        // A stream of JSON lines (the search) or a file (the exports).
        var text = await response.Content.ReadAsStringAsync();
        return request == "SearchRequest" ? new JArray(text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JToken.Parse)) : text;
    }

    /// <summary>Monday and Tuesday for every user, with the given fields added.</summary>
    public static JObject Range(object fields)
    {
        var body = JObject.FromObject(new { from = Monday, to = "2026-12-08", teamId = (int?)null, userIds = Array.Empty<string>(), daysOfWeek = "1,2,3,4,5" });
        body.Merge(JObject.FromObject(fields));
        return body;
    }

    private async Task UploadDayAsync(string user, string? token)
    {
        static string Interval(int from, int to) => $$"""{"start":"{{Monday}}T{{from / 60:00}}:{{from % 60:00}}:00+01:00","duration":{{(to - from) * 60}}}""";
        // The administrator's first hour was at the office.
        var workplace = token == null ? ",\"workplace\":\"Office\"" : "";
        await UploadAsync(user, token, "cu", "ComputerUsage", "Group", """{"key":"usage","name":"Usage"}""",
            $$"""{"groupId":1,"isActive":true{{workplace}},"timeInterval":{{Interval(540, 600)}}}""", $$"""{"groupId":1,"isActive":false,"timeInterval":{{Interval(600, 630)}}}""",
            $$"""{"groupId":1,"isActive":true,"timeInterval":{{Interval(630, 720)}}}""");
        await UploadAsync(user, token, "apps", "Applications", "Group", """{"key":"winword.exe","name":"Word"}""", """{"key":"outlook.exe","name":"Outlook"}""",
            $$"""{"groupId":1,"timeInterval":{{Interval(540, 600)}}}""", $$"""{"groupId":2,"timeInterval":{{Interval(630, 720)}}}""");
        await UploadAsync(user, token, "docs", "Documents", "Group", """{"key":"C:\\Report.docx","name":"Report.docx"}""",
            $$"""{"groupId":1,"timeInterval":{{Interval(540, 600)}}}""");
        await UploadAsync(user, token, "tags", "Tags", "GroupList", """{"key":"Project A","name":"Project A","color":"#0072C6"}""", """{"key":"Project B","name":"Project B"}""",
            """{"groupIds":[1]}""", """{"groupIds":[2]}""", $$"""{"groupListId":3,"timeInterval":{{Interval(540, 600)}}}""", $$"""{"groupListId":4,"timeInterval":{{Interval(630, 720)}}}""");
    }

    /// <summary>A timeline of the type with its groups (then group lists, for tags) and activities, in entity id order.</summary>
    private async Task UploadAsync(string user, string? token, string key, string type, string baseType, params string[] entities)
    {
        var schema = $$$"""{"name":"CyveTor/{{{type}}}","version":"1.0.0.0","baseSchema":{"name":"CyveTor/Generic/{{{baseType}}}","version":"1.0.0.0"}}""";
        var environment = "env-" + user;
        await ApiServer.ReadAsync(await Server.SendAsync(HttpMethod.Post, "api/timelines",
            $$"""{"timelineKey":"{{user}}-{{key}}","name":"{{type}}","schema":{{schema}}}""", environmentId: environment, token: token));
        var changes = entities.Select((values, i) =>
        {
            var entityType = values.Contains("timeInterval") ? "Activity" : values.Contains("groupIds") ? "GroupList" : "Group";
            return $$"""{"changeId":"{{i + 1}}-1","changeType":"New","entityId":{{i + 1}},"entityType":"{{entityType}}","newValues":{{values}}}""";
        });
        await ApiServer.ReadAsync(await Server.SendAsync(HttpMethod.Post, $"api/timelines/{user}-{key}/changes",
            $$"""{"schema":{{schema}},"expectedLastChangeId":null,"changes":[{{string.Join(",", changes)}}]}""", environmentId: environment, token: token));
    }
}

/// <summary>
/// The reports and exports of the web app over the two users' uploaded Monday (and their absent
/// Tuesday), as the web app asks for them.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class ReportRequestsTests : IClassFixture<TwoUsersReportServer>
{
    private readonly TwoUsersReportServer _data;

    public ReportRequestsTests(TwoUsersReportServer data) => _data = data;

    [Fact]
    public async Task TheDetailsReportsTotalTheChosenUsersDayByDay()
    {
        // Both users were active 2.5 h on Monday and expected at work 8 h on both days.
        var totals = (await _data.UiAsync("TotalHoursDetailsRequest", TwoUsersReportServer.Range(new { groupBy = (int?)null })))["items"]!;
        Assert.Equal([(int?)18000, null], totals.Select(d => (int?)d["totalWorkTime"]));
        var overtime = (await _data.UiAsync("OvertimeDetailsRequest", TwoUsersReportServer.Range(new { groupBy = (int?)null })))["items"]!;
        Assert.Equal([-11 * 3600, -16 * 3600], overtime.Select(d => (int)d["overtime"]!));
        var startEnd = await _data.UiAsync("StartEndReportDetailsRequest", TwoUsersReportServer.Range(new { groupBy = (int?)null }));
        Assert.Equal((9 * 3600, 12 * 3600), ((int)startEnd["header"]!["averageStartTime"]!, (int)startEnd["header"]!["averageEndTime"]!));
        Assert.Equal(9000, (int)startEnd["items"]![0]!["averageActiveTime"]!);
        var usage = await _data.UiAsync("UsageDetailsRequest", TwoUsersReportServer.Range(new { groupBy = (int?)null, hoursOfDay = (string?)null }));
        Assert.Equal((9000, 1800), ((int)usage["usageGridData"]!["items"]![0]!["averageActiveTime"]!, (int)usage["usageGridData"]!["items"]![0]!["averageAwayTime"]!));
    }

    [Fact]
    public async Task TheDeviceAClientReportedIsNamedInTheDayViewSearchAndReports()
    {
        var devices = await _data.UiAsync("GetTypesAndDevicesRequest", new { });
        Assert.Equal(("env-ann", "Laptop"), ((string?)devices["devices"]![0]!["environmentId"], (string?)devices["devices"]![0]!["name"]));
        var dayView = await ApiServer.ReadAsync(await _data.Server.Client.GetAsync("ui-api/personal/dayView/getTimelines"));
        Assert.Contains(dayView["users"]![0]!["environments"]!, e => (string?)e["environmentId"] == "env-ann" && (string?)e["deviceName"] == "Laptop");
        var byDevice = await _data.UiAsync("TotalHoursRequest", TwoUsersReportServer.Range(new { groupBy = 3 }));
        Assert.Equal(["Laptop (Admin)", "Laptop (Bob)"], byDevice["items"]!.Select(r => (string)r["groupName"]!).Order());
        // A device's rows lead back to their user ("user;environment"), whose expected 8 h the start-end report shows.
        var startEnd = await _data.UiAsync("StartEndReportsRequest", TwoUsersReportServer.Range(new { groupBy = 3 }));
        Assert.Equal([8 * 3600, 8 * 3600], startEnd["items"]!.Select(r => (int)r["expectedDuration"]!));
    }

    [Fact]
    public async Task TagsAndApplicationsWithoutAColourGetOneFromTheirName()
    {
        var tags = await ApiServer.ReadAsync(await _data.Server.Client.GetAsync($"ui-api/analytics/timelines/getActivities?timelineKey=ann-tags&date={TwoUsersReportServer.Monday}"));
        var colours = tags["groups"]!.Select(g => (string)g["color"]!).ToArray();
        Assert.Equal("#0072C6", colours[0]);
        Assert.Matches("^#[0-9A-F]{6}$", colours[1]);

        // Every application of the day streams with its colour, as the day's date and a last line do.
        var search = await _data.UiAsync("SearchRequest", new
        {
            @params = new { timelineType = "CyveTor/Applications", device = (string?)null, filter = "", from = TwoUsersReportServer.Monday, to = TwoUsersReportServer.Monday, maxEndTime = (string?)null, waitForReport = false, onlyUntagged = false, maxCount = 100 },
        });
        Assert.Equal(["date", "activity", "activity", "loadMore"], search.Select(l => (string)l["$type"]!));
        Assert.All(search.Where(l => (string?)l["$type"] == "activity"), l => Assert.Matches("^[0-9A-F]{6}$", (string)l["color"]!));
    }

    [Fact]
    public async Task TheWorkplaceReportsCountTheTimeOfActivitiesThatNameTheirWorkplace()
    {
        // Only the administrator's first hour names a workplace; the other activities have no other values.
        var report = await _data.UiAsync("GetWorkplaceReportRequest", new { userId = 1, from = TwoUsersReportServer.Monday, to = TwoUsersReportServer.Monday });
        Assert.Equal((60, 1), ((int)report["office"]!["activeTime"]!, (int)report["office"]!["allWorkingDays"]!));
        Assert.Equal(JTokenType.Null, report["remote"]!.Type);
        // The office hour was Word alone: with Word productive, the office shows 100 % productive.
        await _data.UiAsync("AssignProductivityToGroupsRequest", new { groups = new[] { new { groupType = 1, groupKey = "winword.exe" } }, productivityType = 1, categoryId = (int?)null });
        report = await _data.UiAsync("GetWorkplaceReportRequest", new { userId = 1, from = TwoUsersReportServer.Monday, to = TwoUsersReportServer.Monday });
        Assert.Equal(100, (int)report["office"]!["productivePercentage"]!);
        var dashboard = await _data.UiAsync("GetTeamDashboardWorkplaceRequest", new
        {
            currentPeriodFrom = TwoUsersReportServer.Monday, currentPeriodTo = TwoUsersReportServer.Monday,
            previousPeriodFrom = "2026-11-30", previousPeriodTo = "2026-11-30", teamId = (int?)null, userIds = Array.Empty<string>(),
        });
        Assert.Equal(100, (int)dashboard["periodicalComparisonData"]!["currentPeriod"]!["workplace"]!["officePct"]!);
    }

    [Fact]
    public async Task ATableIsExportedAsAnExcelWorkbookAndAsCsv()
    {
        var table = new StringContent("""{"table":[["Name","Hours"],["Bob",2.5]]}""", Encoding.UTF8, "application/json");
        var excel = await _data.Server.Client.PostAsync("ui-api/export/toExcel", table);
        Assert.Equal(HttpStatusCode.OK, excel.StatusCode);
        using (var workbook = new ClosedXML.Excel.XLWorkbook(await excel.Content.ReadAsStreamAsync()))
            Assert.Equal((2.5, "Bob"), (workbook.Worksheet(1).Cell(2, 2).GetDouble(), workbook.Worksheet(1).Cell(2, 1).GetString()));
        var csv = await _data.Server.Client.PostAsync("ui-api/export/toCsv", table);
        Assert.Equal("Name,Hours\r\nBob,2.5\r\n", (await csv.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
    }

    [Fact]
    public async Task TheOvertimeAndStartEndExportsNameTheirColumnsAndSignANegativeOvertime()
    {
        string[] Lines(JToken file) => ((string)file!).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var overtime = Lines(await _data.UiAsync("OvertimeExportUserDetailsRequest", TwoUsersReportServer.Range(new { groupBy = 2, exportType = "Csv" })));
        Assert.Equal("Name,Date,Start time,End time,Work time,Overtime", overtime[0]);
        Assert.Contains("Bob,2026-12-07,09:00:00,12:00:00,02:30,-05:30", overtime);
        var startEnd = Lines(await _data.UiAsync("StartEndExportUserDetailsRequest", TwoUsersReportServer.Range(new { groupBy = 2, exportType = "Csv" })));
        Assert.Equal("Name,Date,Start time,End time,Active,Away,Work time", startEnd[0]);
        Assert.Contains("Bob,2026-12-07,09:00:00,12:00:00,02:30,00:30,03:00", startEnd);
    }

    [Fact]
    public async Task ProductivityAssignedInTwoStepsCountsBothAndTheAssignmentsListTheApplications()
    {
        await _data.UiAsync("AssignProductivityToGroupsRequest", new { groups = new[] { new { groupType = 1, groupKey = "winword.exe" } }, productivityType = 1, categoryId = (int?)null });
        await _data.UiAsync("AssignProductivityToGroupsRequest", new { groups = new[] { new { groupType = 1, groupKey = "outlook.exe" } }, productivityType = 2, categoryId = (int?)null });
        var productivity = await _data.UiAsync("GetProductivityRequest", new
        {
            from = TwoUsersReportServer.Monday, to = TwoUsersReportServer.Monday, userIds = Array.Empty<string>(), teamId = (int?)null, groupByUnit = 0,
            daysOfWeek = (string?)null, hoursOfDay = (string?)null,
        });
        Assert.All(productivity["productivityByUsers"]!, u => Assert.Equal((1.0, 1.5), ((double)u["productiveHours"]!, (double)u["unproductiveHours"]!)));
        // An application assigned for Bob alone has no default assignment; the list still loads.
        await _data.UiAsync("AssignProductivityToGroupRequest", new { groupType = 1, groupKey = "excel.exe", assignments = new[] { new { assignee = new { type = 0, id = 2 }, productivityType = 1, categoryId = (int?)null } } });
        var assignments = await _data.UiAsync("GetProductivityAssignmentsRequest", new { filter = (string?)null });
        Assert.Equal([("outlook.exe", 2), ("winword.exe", 1)], assignments["groups"]!.Select(g => ((string)g["key"]!, (int)g["productivityType"]!)).Order());
    }

    [Fact]
    public async Task AttendanceDetailsForTheAbsentListTuesdaysAbsencesAndCountOnlyThem()
    {
        // Filter 1 lists the absent; both users worked on Monday and not on Tuesday.
        var details = await _data.UiAsync("GetAttendanceDetailsReportRequest", TwoUsersReportServer.Range(new
        {
            groupBy = 2, hoursOfDay = (string?)null, attendanceFilter = "1", singleUserDetails = false,
        }));
        Assert.Equal((4, 2), ((int)details["header"]!["totalWorkdays"]!, (int)details["header"]!["totalAbsentWorkdays"]!));
        Assert.Equal([2, 2], details["items"]![1]!["users"]!.Select(u => (int)u["attendanceStatus"]!));

        // With Monday a work-free day, the users' activity on it counts as active work-free days only.
        var before = _data.Server.AppSettings.GetSnapshot().GetWorkFreeDaysSettings();
        using (var updater = await _data.Server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkFreeDays([new SpecialWorkDaySettings(DateOnly.Parse(TwoUsersReportServer.Monday), "Holiday")]);
            await updater.CommitAsync();
        }
        try
        {
            var header = (await _data.UiAsync("GetAttendanceDetailsReportRequest", TwoUsersReportServer.Range(new
            {
                groupBy = 2, hoursOfDay = (string?)null, attendanceFilter = "0", singleUserDetails = false,
            })))["header"]!;
            Assert.Equal((0, 2), ((int)header["totalActiveWorkdays"]!, (int)header["totalActiveWorkFreeDays"]!));
        }
        finally
        {
            using var updater = await _data.Server.AppSettings.GetUpdaterForGlobalScopeAsync();
            updater.SetWorkFreeDays(before);
            await updater.CommitAsync();
        }
    }

    [Fact]
    public async Task ResettingTheStatisticsMakesTheReportsAgain()
    {
        await ApiServer.ReadAsync(await _data.Server.Client.PostAsync("ui-api/diagnostics/resetStatistics?reportName=Activity", null));
        var progress = await ApiServer.ReadAsync(await _data.Server.Client.GetAsync("ui-api/diagnostics/getReportProgress"));
        Assert.Equal(100, (int)progress["progressPercentage"]!);
        var totals = await _data.UiAsync("TotalHoursRequest", TwoUsersReportServer.Range(new { groupBy = 2 }));
        Assert.Equal([9000, 9000], totals["items"]!.Select(r => (int)r["totalWorkTime"]!));
    }

    [Fact]
    public async Task LateArrivalAlertsGiveTheArrivalTime()
    {
        // Required presence from 8:00: both users arrived late at 9:00 on Monday (and left at 12:00).
        var before = _data.Server.AppSettings.GetSnapshot().GetWorkTimeRequiredPresence();
        using (var updater = await _data.Server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkTimeRequiredPresence(new RequiredPresenceSettings(true, new TimeOnlySeconds(8, 0, 0), new TimeOnlySeconds(17, 0, 0)));
            await updater.CommitAsync();
        }
        try
        {
            var alerts = await ApiServer.ReadAsync(await _data.Server.Client.GetAsync($"ui-api/analytics/alerts?from={TwoUsersReportServer.Monday}&to=2026-12-08&alertType=2"));
            Assert.Equal([9 * 3600, 9 * 3600], alerts["groups"]!.Select(g => (int)Assert.Single(g["alerts"]!)["endTime"]!));
            // The threshold is the required presence start.
            Assert.Equal([8 * 3600, 8 * 3600], alerts["groups"]!.Select(g => (int?)g["requiredPresenceFromInSeconds"]));
        }
        finally
        {
            using var updater = await _data.Server.AppSettings.GetUpdaterForGlobalScopeAsync();
            updater.SetWorkTimeRequiredPresence(before);
            await updater.CommitAsync();
        }
    }
}
