using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;
using Oblatix.CyveTor.Shared.AutoTags.Dto.Export;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Xunit;

namespace CyveTor.Tests.AutoTags;

/// <summary>
/// Auto tags worked out from the activities of a user's timelines: an applications timeline
/// "apps", a documents timeline "docs", an external calendar "cal" and the tag timeline "tags".
/// </summary>
public class AutoTagRulesTests
{
    private static readonly DateTimeOffset Nine = new(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(1));
    private static readonly AutoTagRuleTimeline Apps = AutoTagRuleTimeline.CreateLocal("CyveTor/Applications", "Windows");
    private static readonly AutoTagRuleTimeline Docs = AutoTagRuleTimeline.CreateLocal("CyveTor/Documents", "Windows");

    [Fact]
    public void RulesMatchGroupTitleCustomRuleAndTimelineAndTheFirstOrAllMatchingAutoTagsNameTheTime()
    {
        var sources = new Dictionary<string, ActivityReportActivity[]>
        {
            ["apps"] =
            [
                Activity("Inbox - Outlook", "outlook.exe", "Outlook", 0, 30),
                Activity("Spec.docx - Word", "winword.exe", "Word", 30, 60, notes: "review for ACME"),
                Activity("Game", "game.exe", "Game", 60, 90),
            ],
            ["docs"] = [Activity("Spec.docx", "c:/spec.docx", "Spec.docx", 40, 50)],
            ["cal"] = [Activity("Standup", "Work", "Work", 0, 15)],
        };
        AutoTag[] autoTags =
        [
            Tag("Mail", Rule(Apps, group: "outlook")),                       // display name, any case
            Tag("Writing, $Billable", Rule(Apps, group: "winword.exe", isGroupKey: true, title: "docx")),
            Tag("ACME", Rule(Apps, customRule: "$acme")),                    // query on the notes
            Tag("Specs", Rule(Docs, title: "spec")),
            Tag("Games", Rule(Apps, group: "Game")) with { IsEnabled = false },
            Tag("Meeting", Rule(AutoTagRuleTimeline.CreateNew("CyveTor/Calendar", "cal", true))),
            Tag("Broken", Rule(Apps, customRule: "(a | b")),                  // an invalid query matches nothing
        ];

        var first = Run(Settings(autoTags) with { MatchFirst = true }, sources);
        Assert.Equal(["00-30 Mail", "30-60 Writing, $Billable"], Describe(first));
        Assert.True(first[1].IsBillable);
        Assert.Equal("apps", first[0].Other!["autoTagSource"]);
        Assert.Equal(autoTags[0].Id, first[0].Other!["autoTagId"]);

        var all = Run(Settings(autoTags) with { MatchFirst = false }, sources);
        Assert.Equal(["00-15 Mail, Meeting", "15-30 Mail", "30-40 Writing, $Billable, ACME", "40-50 Writing, $Billable, ACME, Specs",
            "50-60 Writing, $Billable, ACME"], Describe(all));
        // The resources of a tag timeline: each combination a group list of its single tags.
        Assert.Equal(["Writing", "$Billable", "ACME", "Specs"], all[3].GroupList!.Groups.Select(g => g.Name));
    }

    [Fact]
    public void AppendPrependAndAbsorbActOnTheRegularAutoTagsTheyApplyTo()
    {
        var sources = new Dictionary<string, ActivityReportActivity[]>
        {
            ["apps"] =
            [
                Activity("Code", "code.exe", "Code", 0, 30),
                Activity("Chat", "slack.exe", "Slack", 30, 40),
                Activity("Mail", "outlook.exe", "Outlook", 40, 60),
                Activity("Chat", "slack.exe", "Slack", 60, 70),
                Activity("Chat", "slack.exe", "Slack", 80, 90),
            ],
            ["docs"] = [Activity("vpn", "vpn", "VPN", 0, 60)],
        };
        AutoTag[] autoTags =
        [
            Tag("Project X", Rule(Apps, group: "Code")),
            Tag("Admin", Rule(Apps, group: "Outlook")),
            Tag("Remote", Rule(Docs, group: "VPN")) with { AutoTagType = AutoTagType.Append },
            Tag("Customer", Rule(Docs, group: "VPN")) with { AutoTagType = AutoTagType.Prepend, ApplyTo = ApplyTo.NotSelected, ApplyToTheseAutoTags = ["Admin"] },
            Tag("Chat", Rule(Apps, group: "Slack")) with { AutoTagType = AutoTagType.Absorb, ApplyTo = ApplyTo.Selected, ApplyToTheseAutoTags = ["Project X"] },
        ];

        var result = Run(Settings(autoTags), sources);

        // Chat right after Project X is absorbed into it; after Admin (not selected) and with no
        // neighbour it is dropped.
        Assert.Equal(["00-40 Customer, Project X, Remote", "40-60 Admin, Remote"], Describe(result));
    }

    [Fact]
    public void OwnTagsWinWhenCopiedAndShortGapsAreFilledAsConjecture()
    {
        var sources = new Dictionary<string, ActivityReportActivity[]>
        {
            ["apps"] =
            [
                Activity("Code", "code.exe", "Code", 0, 20),
                Activity("Code", "code.exe", "Code", 22, 40),
                Activity("Code", "code.exe", "Code", 50, 60),
            ],
            ["tags"] = [TagActivity("Review", 30, 35)],
        };
        var settings = Settings([Tag("Project X", Rule(Apps, group: "Code"))]) with
        {
            AutoFillInSeconds = 180, MarkConjecture = true, CopyTagsToAutoTags = true,
        };

        var result = Run(settings, sources, tagTimelineKey: "tags");
        Assert.Equal(["00-20 Project X", "20-22 Project X", "22-30 Project X", "30-35 Review", "35-40 Project X", "50-60 Project X"],
            Describe(result));
        Assert.Equal(true, result[1].Other!["showConjecture"]);
        Assert.Null(result[3].Other!["autoTagId"]);

        // Without copying and marking, the filled gap joins its neighbours into one activity.
        var plain = Run(settings with { MarkConjecture = false, CopyTagsToAutoTags = false }, sources, tagTimelineKey: "tags");
        Assert.Equal(["00-40 Project X", "50-60 Project X"], Describe(plain));
    }

    [Fact]
    public void ANamelessAutoTagNamesTheTimeAfterTheMatchedActivityAndAddsRuleDataToTheNotes()
    {
        var sources = new Dictionary<string, ActivityReportActivity[]>
        {
            ["apps"] = [Activity("Budget, 2026.xlsx", "excel.exe", "Excel", 0, 10)],
        };
        var settings = Settings([Tag("", Rule(Apps, group: "Excel")) with { Notes = "from rule" }]) with { AppendRuleData = true };

        var activity = Assert.Single(Run(settings, sources));
        Assert.Equal("Budget 2026.xlsx", activity.Name);
        Assert.Equal("from rule; Excel - Budget, 2026.xlsx", activity.Notes);
    }

    [Fact]
    public void DependentTimelinesAreThoseTheRulesReadAmongTheOwnersTimelines()
    {
        var settings = new ClientAutoTagSettings(Settings(
            [
                Tag("A", Rule(Apps)),
                Tag("B", Rule(AutoTagRuleTimeline.CreateNew("CyveTor/Calendar", "gone", true))),
                Tag("C", Rule(Docs)) with { IsEnabled = false },
            ]) with { CopyTagsToAutoTags = true },
            AutoTagPrivateSettings.Default, new AutoTagServiceOptions(false));

        var keys = settings.GetDependentTimelineKeys(new HashSet<string> { "apps1", "apps2", "docs", "tags" }, "tags",
            rt => rt.SchemaName == "CyveTor/Applications" ? ["apps1", "apps2"] : ["docs"]);

        Assert.Equal(["apps1", "apps2", "tags"], keys);
    }

    [Fact]
    public void SettingsAreStoredAsJsonThatReadsBackAndAnUnchangedSaveUpdatesNothing()
    {
        var settings = Settings([Tag("Mail, $Billable", Rule(Apps, group: "Outlook")) with
        {
            AutoTagType = AutoTagType.Prepend, ApplyTo = ApplyTo.Selected, ApplyToTheseAutoTags = ["X"], Color = unchecked((int)0xFF102030),
            Other = ReadOnlyJsonObject.Parse("{\"k\":[1,\"v\"]}")!,
        }]) with { AutoFillInSeconds = 60 };

        var update = AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(settings, []);
        var timeline = new Timeline { Properties = update.ApplyTo(new Dictionary<string, TimelineProperty>()) };
        var read = timeline.GetAutoTagSettings()!;

        Assert.Equal(settings.CreateExportSettingsDto().Serialize(), read.CreateExportSettingsDto().Serialize());
        Assert.Equal(AutoTagType.Prepend, read.AutoTags[0].AutoTagType);
        Assert.Equal("102030", read.AutoTags[0].Color.ToString("X6")[^6..]);
        Assert.Same(TimelinePropertyUpdates.Empty, AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(read, timeline.Properties.Values));
        Assert.Null(ExportAutoTagSettingsDto.FromJson("not json"));
        Assert.Null(new Timeline().GetAutoTagSettings());
    }

    private static ActivityReportActivity[] Run(AutoTagSettings settings, Dictionary<string, ActivityReportActivity[]> sources, string? tagTimelineKey = null)
    {
        var service = new AutoTagService(
            new ClientAutoTagSettings(settings, AutoTagPrivateSettings.Default, new AutoTagServiceOptions(false)),
            new QueryEvaluationService(new MTGrammarWrapper()),
            rt => rt.SchemaName switch { "CyveTor/Applications" => ["apps"], "CyveTor/Documents" => ["docs"], _ => [] });
        return service.GetActivities(
            sources.ToDictionary(s => s.Key, s => s.Value
                .Select(a => AutoTagSourceActivity.Create(a, AutoTagActivityReportActivityReader.Instance)).ToArray()),
            tagTimelineKey);
    }

    private static string[] Describe(IEnumerable<ActivityReportActivity> activities) =>
        activities.Select(a => $"{(a.StartTime - Nine).TotalMinutes:00}-{(a.EndTime - Nine).TotalMinutes:00} {a.Name}").ToArray();

    private static AutoTagSettings Settings(AutoTag[] autoTags) =>
        AutoTagSettings.Default with { AutoTags = autoTags, CopyTagsToAutoTags = false, MatchFirst = true };

    private static AutoTag Tag(string name, params AutoTagRule[] rules) =>
        AutoTag.CreateNew(name, null, false, unchecked((int)0xFF336699), rules, AutoTagType.Regular);

    private static AutoTagRule Rule(AutoTagRuleTimeline timeline, string? group = null, bool isGroupKey = false, string? title = null, string? customRule = null) =>
        AutoTagRule.CreateNew(timeline, isGroupKey, group, title, customRule);

    private static ActivityReportActivity Activity(string name, string groupKey, string groupName, int fromMinute, int toMinute, string? notes = null) =>
        new()
        {
            Name = name, Notes = notes, StartTime = Nine.AddMinutes(fromMinute), EndTime = Nine.AddMinutes(toMinute),
            Group = new ReportGroup { Key = groupKey, Name = groupName },
        };

    private static ActivityReportActivity TagActivity(string tags, int fromMinute, int toMinute) =>
        new()
        {
            Name = tags, StartTime = Nine.AddMinutes(fromMinute), EndTime = Nine.AddMinutes(toMinute),
            GroupList = new ReportGroupList { Key = tags, Name = tags },
        };
}
