using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Xunit;

namespace CyveTor.Tests.Foundation;

public class QueryGrammarTests
{
    private sealed record Activity(string DisplayName, string? Notes, string? GroupDisplayName = null, bool? IsBillable = null) : IParsableActivity;

    private static readonly MTGrammarWrapper Parser = new();

    [Theory]
    [InlineData("#\"(?i:^project a)\"", true)]
    [InlineData("#\"^project a\"", false)]
    [InlineData("review !@outlook", false)]
    [InlineData("review (@outlook | $call)", true)]
    [InlineData("-#internal AND is:billable", true)]
    [InlineData("$\"^Review\"  OR  #nothing", true)]
    public void QueriesCombineTermsOnTheActivityTexts(string query, bool expected)
    {
        var activity = new Activity("Project A, Design", "Review with client", "Outlook", IsBillable: true);

        Assert.Equal(expected, new QueryToActivityMatcher(Parser, query, DefaultNodeBehavior.MatchAll).IsSatisfiedBy(activity));
    }

    [Fact]
    public void BareTermsCountOnlyWhenTheDefaultBehaviourMatchesAll()
    {
        var activity = new Activity("Project A", "notes");

        Assert.True(new QueryToActivityMatcher(Parser, "project", DefaultNodeBehavior.MatchAll).IsSatisfiedBy(activity));
        Assert.False(new QueryToActivityMatcher(Parser, "project", DefaultNodeBehavior.Exclude).IsSatisfiedBy(activity));
        Assert.True(new QueryToActivityMatcher(Parser, "", DefaultNodeBehavior.Exclude).IsSatisfiedBy(activity));
    }

    [Theory]
    [InlineData("(a | b")]
    [InlineData("#\"unclosed")]
    [InlineData("#\"[\"")]
    [InlineData("a )")]
    public void InvalidQueriesAreRejected(string query)
    {
        Assert.Throws<QueryParseException>(() => Parser.Parse(query));
        Assert.False(new QueryEvaluationService(Parser).IsValid(query, out var error));
        Assert.NotNull(error);
    }
}
