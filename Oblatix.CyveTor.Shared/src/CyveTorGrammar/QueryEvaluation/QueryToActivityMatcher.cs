namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

/// <summary>Tests activities against one query, parsed once.</summary>
public class QueryToActivityMatcher
{
    private readonly QueryNode _query;
    private readonly DefaultNodeBehavior _defaultNodeBehavior;

    public QueryToActivityMatcher(MTGrammarWrapper parser, string? query, DefaultNodeBehavior defaultNodeBehavior)
    {
        _query = parser.Parse(query);
        _defaultNodeBehavior = defaultNodeBehavior;
    }

    public bool IsSatisfiedBy(IParsableActivity activity) => QueryEvaluator.IsSatisfiedBy(_query, activity, _defaultNodeBehavior);

    public bool IsSatisfiedBy<T>(T activity, IParsableActivityReader<T> reader) =>
        QueryEvaluator.IsSatisfiedBy(_query, activity, reader, _defaultNodeBehavior);
}
