using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared.TagCombinations.AllowedTags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Tags.TagsParser;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// Tag parsing and validation, and the allowed tag combination lists built on them.
/// </summary>
public class TagRulesTests
{
    [Fact]
    public void Tag_combinations_are_normalized_and_validated()
    {
        Assert.Equal(["Customer A", "design"], " Customer   A,,design ,Design".GetAllSingleTagsInSingleCasingFromTagCombination());
        Assert.Equal("a, b", TagUtil.GetTagCombinationDisplayKeyFromName(" a ,b"));

        Assert.True(TagUtil.IsValidTagCombinationStrict("Customer A, Design, $Billable"));
        Assert.False(TagUtil.IsValidTagCombinationStrict("Customer A,, Design"));
        Assert.False(TagUtil.IsValidTagCombinationStrict("$Billable"));
        Assert.False(TagUtil.IsValidTagCombinationStrict("A, a"));
        Assert.False(TagUtil.IsValidTag(new string('x', TagUtil.MaxTagLength + 1)));

        Assert.True(TagLabels.IsBillable("A, $billable"));
        Assert.Equal("A, B", TagUtil.GetTagCombinationDisplayName("A, B, $Billable"));
    }

    [Fact]
    public void Allowed_list_text_is_read_into_lists_for_everyone_and_for_users()
    {
        var lists = LineParser.ParseTagCombinationLists("A, B\nC\n\n@jane\n@Sales\nD, E\n");
        var flat = TagCombinations.GetDistinctAndSingleCaseTagCombinations(lists);

        Assert.Equal(["A, B", "C", "", "@jane", "@Sales", "D, E"], flat);
        Assert.Equal(["A, B", "C", "D, E"], TagCombinations.GetForTeamOrUser(flat, "JANE", new HashSet<string>()));
        Assert.Equal(["A, B", "C", "D, E"], TagCombinations.GetForTeamOrUser(flat, "bob", new HashSet<string>(["sales"], StringComparer.OrdinalIgnoreCase)));
        Assert.Equal(["A, B", "C"], TagCombinations.GetForTeamOrUser(flat, "bob", new HashSet<string>()));

        Assert.Throws<InvalidTagNameException>(() => TagCombinations.GetDistinctAndSingleCaseTagCombinations(
            new Dictionary<string[], string[]> { { [], [new string('x', 300)] } }));
        Assert.Equal(["A", "", "@joe", "x"], TagCombinationListServiceHelper.GetUnparsedTagCombinations(
            new Dictionary<string[], string[]> { { [], ["A"] }, { ["@joe"], ["x"] } }));
    }

    [Fact]
    public void Approved_tags_need_an_allowed_combination_and_its_labels()
    {
        var allowed = TagCombinationListHelper.ApplyAllowAppendSettings(["Customer A, Design, $Billable"], false)
            .Concat(TagCombinationListHelper.ApplyAllowAppendSettings(["Internal"], true))
            .Select(ApprovedTag.Parse).OfType<ApprovedTag>().ToArray();
        var container = ApprovedTagsContainer.Build(allowed, false);

        Assert.True(container.IsApproved(["customer a", "Design"]));
        Assert.True(container.IsApproved(["Customer A", "Design", TagLabels.Billable]));
        Assert.False(container.IsApproved(["Customer A"]));
        Assert.False(container.IsApproved(["Customer A", "Design", "More"]));
        Assert.True(container.IsApproved(["Internal", "Meetings"]));
        Assert.False(container.IsApproved(["Internal", TagLabels.Billable]));
        Assert.True(ApprovedTagsContainer.Build([], false).IsApproved(["Anything"]));
    }

    [Fact]
    public void Tagging_each_day_repeats_the_time_of_day_on_weekdays()
    {
        // Friday 9:00 to Tuesday 17:00, weekdays only: Friday, Monday and Tuesday.
        var days = SaveTagHelper.GetTagTimeIntervals(new DateTime(2026, 3, 6, 9, 0, 0), new DateTime(2026, 3, 10, 17, 0, 0), true, true)
            .Select(i => ((DateTime)i.Start).ToString("ddd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "-" + ((DateTime)i.End).ToString("HH:mm")).ToArray();
        Assert.Equal(["Fri 09:00-17:00", "Mon 09:00-17:00", "Tue 09:00-17:00"], days);
        Assert.Single(SaveTagHelper.GetTagTimeIntervals(new DateTime(2026, 3, 6, 9, 0, 0), new DateTime(2026, 3, 10, 17, 0, 0), false, true));
    }
}
