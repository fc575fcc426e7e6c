using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Sync.LocalTime;
using CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Jira.Sync.Update;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Plugins;

public class JiraSyncMatchTests
{
    private static readonly DateOnly Day = new(2026, 3, 2);

    [Fact]
    public void LocalTimeIsMatchedToWorklogsByUserDayIssueAndNote()
    {
        TagDaySummary[] summaries =
        [
            new("acc1", Day, "ABC-1", true, "review", TimeSpanMinutes.FromMinutes(30)),
            new("acc1", Day, "ABC-1", false, "review", TimeSpanMinutes.FromMinutes(15)),
            new("acc1", Day, "ABC-3", false, "", TimeSpanMinutes.FromMinutes(60)),
            new("acc1", Day, null, false, null, TimeSpanMinutes.FromMinutes(20)),
        ];
        var local = LocalTimeEntryFactory.CreateLocalTimeEntries(summaries, new HashSet<string?> { "ABC-1", "ABC-2", "ABC-3" });

        // Billable and non-billable time of one user, day, issue and note make one entry.
        Assert.Equal(2, local.Entries.Length);
        var review = Assert.Single(local.Entries, e => e.IssueKey == "ABC-1");
        Assert.Equal(TimeSpanMinutes.FromMinutes(45), review.Duration);
        Assert.True(review.IsBillable);
        // Time with no issue is reported as missing.
        Assert.Equal(TimeSpanMinutes.FromMinutes(20), Assert.Single(local.Missing).Duration);

        var author = new JiraUser("Ann", null, "acc1");
        var matching = new Worklog(1, 1800, Day.ToDateTime(new TimeOnly(9, 0)), null, null, "review", author, "ABC-1", true, 1800);
        var stale = new Worklog(2, 600, Day.ToDateTime(TimeOnly.MinValue), null, null, null, author, "ABC-2", false, 0);

        var updates = UpdateFactory.CreateUpdates(local.Entries, [matching, stale]);

        Assert.Equal(3, updates.Length);
        Assert.Contains(updates, u => u.Before == matching && u.After!.TimeSpentSeconds == 45 * 60);
        Assert.Contains(updates, u => u.Before == stale && u.After == null);
        var created = Assert.Single(updates, u => u.Before == null).After!;
        Assert.Equal(("ABC-3", 3600, (string?)null, "acc1"), (created.IssueKey, created.TimeSpentSeconds, created.Comment, created.Author!.AccountId));
    }

    [Fact]
    public void AWorklogWhoseCommentJiraGivesAsAnEmptyDocumentMatchesTimeWithoutANote()
    {
        var local = LocalTimeEntryFactory.CreateLocalTimeEntries([new("acc1", Day, "ABC-3", false, "", TimeSpanMinutes.FromMinutes(60))], new HashSet<string?> { "ABC-3" });
        var started = Day.ToDateTime(new TimeOnly(9, 0));
        var remote = WorklogDto.ToWorklog(new WorklogDto("7", 3600, started, started, started, new CommentDto([], null), new JiraUserDto("Ann", null, "acc1"), false, "13", 0, []), "ABC-3");

        Assert.Empty(UpdateFactory.CreateUpdates(local.Entries, [remote]));
    }
}
