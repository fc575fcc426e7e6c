using System.Security;
using Autofac;
using CyveTor.Tests.Mailing;
using CyveTor.Tests.Users;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Xunit;

namespace CyveTor.Tests.Leave;

/// <summary>
/// A leave request through the server's LeaveService over PostgreSQL: an employee asks,
/// the approver gets a notification and a mail, approves, and the employee gets the answer. The
/// mails go to an in-memory sender.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class LeaveRequestTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public async Task InitializeAsync()
    {
        await _db.InitializeAsync();
        // The stores that LeaveOfAbsenceModule and NotificationModule register, set up as the server
        // start sets up every document store.
        foreach (var store in new IDocumentDatabase[] { Resolve<LeaveDatabase>(), Resolve<LeaveTypeDatabase>(), Resolve<NotificationDatabase>() })
            store.Configure();

        var settings = Resolve<GlobalAppSettings>();
        using var updater = await settings.GetUpdaterForGlobalScopeAsync();
        updater.SetLeaveApprovalRequired(true);
        await updater.CommitAsync();
    }

    public Task DisposeAsync() => _db.DisposeAsync();

    private T Resolve<T>() where T : notnull => _db.Container.Resolve<T>();

    private RecordingMailSender Mails => _db.Mails;

    /// <summary>The approver: a content editor, who may edit leave.</summary>
    private async Task<ServerUser> AddApproverAsync()
    {
        var boss = await _db.AddCyveTorUserAsync("boss@example.com");
        await _db.Roles.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.ContentEditor.ServerRoleId), default, boss.UserId);
        return boss;
    }

    [Fact]
    public async Task A_leave_request_is_mailed_to_the_approver_and_the_approval_to_the_employee()
    {
        var boss = await AddApproverAsync();
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        LeaveType vacation;
        using (_db.SignIn(boss))
            vacation = await Resolve<LeaveTypeDatabase>().SaveAsync(LeaveType.CreateNew("Vacation", "#03C988"), default);

        Oblatix.CyveTor.Server.LeaveOfAbsence.Leave requested;
        using (_db.SignIn(ann))
            requested = await Resolve<LeaveService>().CreateAsync(ann.UserId, new DateOnly(2026, 7, 6), new DateOnly(2026, 7, 10), vacation.Id, DayFractionType.FullDay, boss.UserId);

        Assert.Equal(LeaveApprovalStatus.Pending, requested.ApprovalStatus);
        var request = Assert.Single(Mails.Sent);
        Assert.Equal("boss@example.com", Assert.Single(request.To).Address);
        Assert.Equal("New leave request from User ann@example.com", request.Subject);
        Assert.Contains("Vacation", request.HtmlContent);
        var notification = Assert.Single(await Resolve<NotificationService>().GetAllForUserAsync(boss.UserId, default));
        Assert.Equal($"approveLeave/{requested.Id}", notification.Key);

        using (_db.SignIn(boss))
            await Resolve<LeaveService>().ApproveAsync(requested.Id, requested.Timestamp!);

        Assert.Equal(LeaveApprovalStatus.Approved, (await Resolve<LeaveService>().GetAsync(requested.Id))!.ApprovalStatus);
        var answer = Mails.Sent[1];
        Assert.Equal("ann@example.com", Assert.Single(answer.To).Address);
        Assert.Equal("Leave request approved", answer.Subject);
        Assert.Contains("color:#03c988", answer.HtmlContent);
    }

    [Fact]
    public async Task A_denied_request_is_deleted_and_the_employee_gets_the_reason_and_overlapping_requests_are_refused()
    {
        var boss = await AddApproverAsync();
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        LeaveType vacation;
        using (_db.SignIn(boss))
            vacation = await Resolve<LeaveTypeDatabase>().SaveAsync(LeaveType.CreateNew("Vacation", "#03C988"), default);

        Oblatix.CyveTor.Server.LeaveOfAbsence.Leave requested;
        using (_db.SignIn(ann))
        {
            requested = await Resolve<LeaveService>().CreateAsync(ann.UserId, new DateOnly(2026, 7, 6), new DateOnly(2026, 7, 10), vacation.Id, DayFractionType.FullDay, boss.UserId);
            // A second request over the same days is not made.
            Assert.Null(await Resolve<LeaveService>().CreateAsync(ann.UserId, new DateOnly(2026, 7, 9), new DateOnly(2026, 7, 13), vacation.Id, DayFractionType.FullDay, boss.UserId));
        }

        using (_db.SignIn(boss))
            await Resolve<LeaveService>().DenyAsync(requested.Id, "Release week", requested.Timestamp!);

        Assert.Null(await Resolve<LeaveService>().GetAsync(requested.Id));
        var answer = Mails.Sent.Last();
        Assert.Equal("ann@example.com", Assert.Single(answer.To).Address);
        Assert.Equal("Leave request denied", answer.Subject);
        Assert.Contains("Release week", answer.HtmlContent);
    }

    [Fact]
    public async Task An_employee_may_not_approve_his_own_leave_request()
    {
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        var boss = await AddApproverAsync();
        LeaveType vacation;
        using (_db.SignIn(boss))
            vacation = await Resolve<LeaveTypeDatabase>().SaveAsync(LeaveType.CreateNew("Vacation", "#03C988"), default);

        using (_db.SignIn(ann))
            await Assert.ThrowsAsync<SecurityException>(() =>
                Resolve<LeaveService>().CreateAsync(ann.UserId, new DateOnly(2026, 7, 6), new DateOnly(2026, 7, 10), vacation.Id, DayFractionType.FullDay, ann.UserId));

        Assert.Empty(Mails.Sent);
    }
}
