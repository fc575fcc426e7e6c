using System.Net;
using System.Text.RegularExpressions;
using CyveTor.Tests.Api;
using MimeKit;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// The server's mails (M1-M9) as the web app asks for them, over HTTP against the whole server:
/// each arrives at an SMTP sink on the loopback address with its images and its data. The
/// administrator worked this week's Monday from 11:00 to 14:00 (late and short) on Project A, and
/// today from 07:00 to 17:00.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class MailJobTests : IClassFixture<MailServer>, IAsyncLifetime
{
    private static readonly string[] LayoutImages = ["logoWithName", "facebook", "xSocial", "youtube"];
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);
    private static readonly DateOnly Monday = Today.AddDays(-(((int)Today.DayOfWeek + 6) % 7));
    private readonly MailServer _server;

    public MailJobTests(MailServer server) => _server = server;

    public async Task InitializeAsync()
    {
        if ((await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "api/timelines")))["timelines"]!.Any())
            return;
        const string usage = """{"name":"CyveTor/ComputerUsage","version":"1.0.0.0","baseSchema":{"name":"CyveTor/Generic/Group","version":"1.0.0.0"}}""";
        const string tags = """{"name":"CyveTor/Tags","version":"1.0.0.0","baseSchema":{"name":"CyveTor/Generic/GroupList","version":"1.0.0.0"}}""";
        await UploadAsync("usage-1", usage, """{"key":"usage","name":"Usage"}""",
            Activity(2, """ "groupId":1,"isActive":true """, Monday, 11, 3), Today == Monday ? null : Activity(3, """ "groupId":1,"isActive":true """, Today, 7, 10));
        await UploadAsync("tags-1", tags, """{"key":"Project A","name":"Project A"}""",
            """{"changeId":"2-2","changeType":"New","entityId":2,"entityType":"GroupList","newValues":{"groupIds":[1]}}""", Activity(3, """ "groupListId":2 """, Monday, 11, 1));
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static string Activity(int id, string values, DateOnly day, int hour, int hours) =>
        $"{{\"changeId\":\"{id}-{id}\",\"changeType\":\"New\",\"entityId\":{id},\"entityType\":\"Activity\",\"newValues\":{{{values}," +
        $"\"timeInterval\":{{\"start\":\"{day:yyyy-MM-dd}T{hour:00}:00:00+00:00\",\"duration\":{hours * 3600}}}}}}}";

    /// <summary>A timeline of the administrator's desktop client with a group and the given changes, as the client uploads it.</summary>
    private async Task UploadAsync(string key, string schema, string group, params string?[] changes)
    {
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines", $$"""{"timelineKey":"{{key}}","name":"{{key}}","schema":{{schema}}}"""));
        var all = new[] { $$"""{"changeId":"1-1","changeType":"New","entityId":1,"entityType":"Group","newValues":{{group}}}""" }.Concat(changes.OfType<string>());
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, $"api/timelines/{key}/changes",
            $$"""{"schema":{{schema}},"expectedLastChangeId":null,"changes":[{{string.Join(",", all)}}]}"""));
    }

    /// <summary>Saves a mail report on the administration's mail reports page and has it sent now.</summary>
    private async Task SendReportAsync(string recipient, int? userId, int type, bool daily, bool weekly, bool monthly)
    {
        await _server.RequestAsync("SaveEmailReportRequest", new
        {
            mailReportId = (string?)null, type = (int?)null, teamId = 0, userId, recipients = new[] { recipient }, recipientIds = Array.Empty<int>(),
            isDailySelected = daily, isWeeklySelected = weekly, isMonthlySelected = monthly, isAnnualSelected = false,
            startTime = "08:00", emailReportType = type, overtimeThreshold = 0,
        });
        var reports = (await _server.RequestAsync("GetMailingSettingsRequest", new { }))["mailReports"]!;
        var id = (string)reports.Single(r => (string?)r["recipients"]![0] == recipient)["id"]!;
        await _server.RequestAsync("SendMailReportRequest", new { mailReportId = id });
    }

    private async Task SetFirstDayOfWeekAsync(DayOfWeek day)
    {
        using var updater = await _server.AppSettings.GetUpdaterForGlobalScopeAsync();
        updater.SetGeneralFirstDayOfWeek(day);
        await updater.CommitAsync();
    }

    private static string Html(MimeMessage mail) => WebUtility.HtmlDecode(mail.HtmlBody);

    /// <summary>The mail's text as a reader sees it, without markup and with single spaces.</summary>
    private static string Text(MimeMessage mail) => Regex.Replace(Regex.Replace(Html(mail), "<style.*?</style>|<[^>]+>", " ", RegexOptions.Singleline), @"\s+", " ");

    [Fact]
    public async Task The_test_mail_of_the_mailing_settings_page_arrives_with_the_server_link()
    {
        await _server.PostAsync("ui-api/mailingSettings/sendTestMail", new()
        {
            ["predefinedSmtpProviderId"] = "0", ["port"] = _server.Smtp.Configuration.Port.ToString(), ["hostName"] = "127.0.0.1",
            ["sslEnabled"] = "false", ["authEnabled"] = "false", ["senderEmailAddress"] = "admin@example.com",
            ["senderFriendlyName"] = "Admin", ["recipients"] = "test@example.com",
        });

        var mail = Assert.Single(_server.MailsTo("test@example.com"));
        Assert.Equal("CyveTor Server test email", mail.Subject);
        Assert.Contains(MailServer.ServerUrl, Html(mail));
        Assert.Equal(LayoutImages, MailServer.ImageIds(mail));
    }

    [Fact]
    public async Task A_test_mail_to_a_server_that_does_not_answer_fails_with_the_connection_error()
    {
        var answer = await _server.PostAsync("ui-api/mailingSettings/sendTestMail", new()
        {
            ["predefinedSmtpProviderId"] = "0", ["port"] = ApiServer.FreeLoopbackPort().ToString(), ["hostName"] = "127.0.0.1",
            ["sslEnabled"] = "false", ["authEnabled"] = "false", ["senderEmailAddress"] = "admin@example.com",
            ["senderFriendlyName"] = "Admin", ["recipients"] = "nobody@example.com",
        }, HttpStatusCode.InternalServerError);

        Assert.Contains("127.0.0.1", (string?)answer["error"]);
        Assert.Empty(_server.MailsTo("nobody@example.com"));
    }

    [Fact]
    public async Task A_personal_summary_arrives_for_the_day_the_week_and_the_month_with_the_users_work()
    {
        await SendReportAsync("me@example.com", userId: 0, type: 0, daily: true, weekly: true, monthly: true);

        var mails = _server.MailsTo("me@example.com").OrderBy(m => m.Subject).ToArray();
        Assert.Equal(["Daily report", "Monthly report", "Weekly report"], mails.Select(m => m.Subject.Split(" - ")[0]));
        Assert.Contains("Daily report for Admin", Html(mails[0]));
        Assert.Contains("Monthly report for Admin", Html(mails[1]));
        Assert.Contains("Weekly report for Admin", Html(mails[2]));
        Assert.All(mails, m => Assert.Superset(LayoutImages.ToHashSet(), MailServer.ImageIds(m).ToHashSet()));
        Assert.Contains("tag-colored", MailServer.ImageIds(mails[0]));
    }

    [Fact]
    public async Task A_team_summary_arrives_for_the_day_and_the_week_with_the_members_work()
    {
        await SendReportAsync("team@example.com", userId: null, type: 0, daily: true, weekly: true, monthly: false);

        var mails = _server.MailsTo("team@example.com").OrderBy(m => m.Subject).ToArray();
        Assert.Equal(["Daily report", "Weekly report"], mails.Select(m => m.Subject.Split(" - ")[0]));
        Assert.Contains("Daily report for Everyone", Html(mails[0]));
        Assert.Contains("Weekly report for Everyone", Html(mails[1]));
        // The weekly report names the late arrival and the early leave of the Monday.
        Assert.Matches(@"Start end violations.*Admin 1 1", Text(mails[1]));
        Assert.All(mails, m => Assert.Contains("chevron-right", MailServer.ImageIds(m)));
    }

    [Fact]
    public async Task Overtime_and_required_presence_violations_arrive_for_the_weeks_late_and_short_day()
    {
        await _server.PostAsync("ui-api/generalSettings/postWorktime", new()
        {
            ["shiftDayStart"] = "0", ["requiredPresenceEnabled"] = "true", ["requiredPresenceFrom"] = "09:30", ["requiredPresenceTo"] = "15:30",
            ["expectedUserWorkHours"] = "8", ["expectedUserWorkHoursEnabled"] = "true", ["activeTimeSource"] = "0", ["activeTagsType"] = "0",
        });
        // On the first day of a week the week has no finished day, so its overtime report lists no one: on a
        // Monday, the week of these reports starts on the Sunday before it.
        await SetFirstDayOfWeekAsync(Today == Monday ? DayOfWeek.Sunday : DayOfWeek.Monday);
        try
        {
            await SendReportAsync("presence@example.com", userId: null, type: 1, daily: false, weekly: true, monthly: false);
            await SendReportAsync("overtime@example.com", userId: null, type: 2, daily: false, weekly: true, monthly: false);
        }
        finally
        {
            await SetFirstDayOfWeekAsync(DayOfWeek.Monday);
        }

        var presence = Assert.Single(_server.MailsTo("presence@example.com"));
        Assert.StartsWith("Arrive late / leave early violations - week", presence.Subject);
        Assert.Contains("Admin 1 1 2", Text(presence));
        var overtime = Assert.Single(_server.MailsTo("overtime@example.com"));
        Assert.StartsWith("Overtime violations - week", overtime.Subject);
        Assert.Contains("Admin", Html(overtime));
        Assert.Equal(LayoutImages, MailServer.ImageIds(presence));
    }

    [Fact]
    public async Task The_timesheet_mail_arrives_with_the_timesheet_file()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "ui-api/analytics/timesheet/sendTestTimesheetEmail")
        {
            Content = new StringContent("""
                {"name":"Weekly timesheet","teamId":null,"userIds":[],"showColumns":"Tags,Day","totalBy":1,"includeFirstLastOccurrence":false,
                 "includeNotes":false,"enableRounding":false,"neverRoundToZero":false,"includeNotRounded":false,"roundAccuracyInSeconds":0,"roundType":0,
                 "filter":"","onlyBillable":false,"recipients":["sheet@example.com"],"dateRange":"ThisWeek","mailingFrequency":0,"daysOfWeek":[1],
                 "at":"08:00","attachmentType":"Csv"}
                """, System.Text.Encoding.UTF8, "application/json"),
        };
        // The web app sends its clock with every request.
        request.Headers.Add("Client-Time", DateTimeOffset.UtcNow.ToString("o"));
        await ApiServer.ReadAsync(await _server.Client.SendAsync(request));

        var mail = Assert.Single(_server.MailsTo("sheet@example.com"));
        Assert.StartsWith("Weekly timesheet (week ", mail.Subject);
        var file = Assert.Single(mail.Attachments.OfType<MimePart>());
        Assert.Equal("Timesheet report.csv", file.FileName);
        using var content = new StreamReader(file.Content.Open());
        Assert.Contains($"Project A,{Monday:yyyy-MM-dd},1:00", await content.ReadToEndAsync());
        Assert.Equal(LayoutImages, MailServer.ImageIds(mail));
    }

    [Fact]
    public async Task The_password_reset_and_the_activation_mails_carry_their_set_password_links()
    {
        var reset = await _server.Client.PostAsync("ui-api/account/resetPassword",
            new StringContent("""{"email":"admin@example.com"}""", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        var resetMail = Assert.Single(_server.MailsTo(ApiServer.AdminName));
        Assert.Equal("Reset your CyveTor password", resetMail.Subject);
        Assert.Contains(MailServer.ServerUrl + "/authentication/set-password/", Html(resetMail));

        var ann = await _server.PostAsync("ui-api/users/create", new() { ["username"] = "ann@example.com", ["name"] = "Ann", ["roleId"] = "4" });
        await _server.PostAsync("ui-api/users/sendActivationMail", new() { ["userId"] = (string)ann["userId"]! });

        var activation = Assert.Single(_server.MailsTo("ann@example.com"));
        Assert.Contains(MailServer.ServerUrl + "/authentication/set-password/", Html(activation));
        Assert.Equal(LayoutImages, MailServer.ImageIds(activation));
    }

    [Fact]
    public async Task The_jira_sync_report_mail_arrives_as_html_with_its_images()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "ui-api/jira/sendMail");
        request.Headers.Accept.ParseAdd("application/json");
        await ApiServer.ReadAsync(await _server.Client.SendAsync(request));

        var mail = Assert.Single(_server.MailsTo("jira@example.com"));
        Assert.Equal("CyveTor Jira sync report", mail.Subject);
        Assert.Contains("No issues were synced.", Text(mail));
        Assert.DoesNotContain("<mj-", mail.HtmlBody);
        Assert.Equal(LayoutImages, MailServer.ImageIds(mail));
    }

    /// <summary>A user that the administrator adds and who sets his password with the link of his activation mail, signed in.</summary>
    private async Task<(HttpClient Client, int UserId)> AddActivatedUserAsync(string email, int roleId)
    {
        var user = await _server.PostAsync("ui-api/users/create", new() { ["username"] = email, ["name"] = email.Split('@')[0], ["roleId"] = roleId.ToString() });
        await _server.PostAsync("ui-api/users/sendActivationMail", new() { ["userId"] = (string)user["userId"]! });
        var link = Regex.Match(Html(Assert.Single(_server.MailsTo(email))), MailServer.ServerUrl + "/authentication/set-password/(\\w+)").Groups[1].Value;
        var client = new HttpClient { BaseAddress = _server.Client.BaseAddress };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("ui-api/account/setPassword/" + link,
            new StringContent("""{"password":"User-Pass-1","confirmPassword":"User-Pass-1"}""", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
        client.DefaultRequestHeaders.Authorization = new("Bearer", await _server.SignInAsync(email, "User-Pass-1"));
        return (client, (int)user["userId"]!);
    }

    [Fact]
    public async Task The_leave_mails_go_between_the_employee_and_the_approver()
    {
        // The approver is a content editor, whose role edits leave and its settings (the administrator's does not).
        var (carol, carolId) = await AddActivatedUserAsync("carol@example.com", roleId: 7);
        var (bob, _) = await AddActivatedUserAsync("bob@example.com", roleId: 4);
        async Task<JToken> RequestAsync(HttpClient client, string name, string body) =>
            await ApiServer.ReadAsync(await client.PostAsync("ui-api/requests/" + name, new StringContent(body, System.Text.Encoding.UTF8, "application/json")));
        await RequestAsync(carol, "SaveApprovalRequiredRequest", """{"approvalRequired":true}""");
        await RequestAsync(carol, "EditLeaveTypeRequest", """{"id":null,"typeName":"Vacation","color":"#03C988"}""");
        var vacation = (int)(await RequestAsync(carol, "GetAllLeaveTypesRequest", "{}"))["types"]!.Single(t => (string?)t["name"] == "Vacation")["id"]!;
        Task AskAsync(string from, string to) => RequestAsync(bob, "EditLeaveRequest",
            $$"""{"id":null,"userId":null,"from":"{{from}}","to":"{{to}}","typeId":{{vacation}},"dayFractionType":0,"approverId":{{carolId}},"timestamp":null}""");
        async Task<JToken> PendingAsync(string from) =>
            (await ApiServer.ReadAsync(await carol.GetAsync("ui-api/leaveRequests/getAllUnapproved")))["approvalLeaves"]!.Single(l => ((DateTime)l["from"]!).ToString("yyyy-MM-dd") == from);
        async Task AnswerAsync(JToken leave, bool approved, string? notes = null) => await ApiServer.ReadAsync(await carol.PostAsync("ui-api/leaveRequests/setApproved" +
            QueryString(("id", (string)leave["id"]!), ("isApproved", approved.ToString()), ("approverNotes", notes ?? ""), ("timestamp", (string)leave["timestamp"]!)), null));

        await AskAsync("2027-07-05", "2027-07-09");
        await _server.WaitForMailAsync("carol@example.com", "New leave request from bob");
        await AnswerAsync(await PendingAsync("2027-07-05"), approved: true);
        var approved = await _server.WaitForMailAsync("bob@example.com", "Leave request approved");
        Assert.Contains("Vacation", Text(approved));
        Assert.Equal(LayoutImages, MailServer.ImageIds(approved));

        var mine = (await ApiServer.ReadAsync(await bob.GetAsync("ui-api/leave/currentUserAll?year=2027"))).Single();
        await ApiServer.ReadAsync(await bob.PostAsync("ui-api/leave/requestDelete" + QueryString(("id", (string)mine["id"]!), ("approverId", carolId.ToString()), ("timestamp", (string)mine["timestamp"]!)), null));
        await _server.WaitForMailAsync("carol@example.com", "bob asks to delete a leave");

        await AskAsync("2027-08-02", "2027-08-06");
        await AnswerAsync(await PendingAsync("2027-08-02"), approved: false, "Release week");
        var denied = await _server.WaitForMailAsync("bob@example.com", "Leave request denied");
        Assert.Contains("Release week", Text(denied));
    }

    private static string QueryString(params (string Key, string Value)[] values) =>
        Microsoft.AspNetCore.Http.QueryString.Create(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value))).ToString();
}
