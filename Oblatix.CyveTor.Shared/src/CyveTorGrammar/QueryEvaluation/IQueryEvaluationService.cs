using Autofac;

namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

/// <summary>Evaluates activity queries (parsed and kept by <see cref="MTGrammarWrapper"/>).</summary>
public interface IQueryEvaluationService
{
    /// <summary>True when the query is valid; otherwise the error says why.</summary>
    bool IsValid(string? query, out string? error);

    bool IsSatisfiedBy(string? query, IParsableActivity activity, DefaultNodeBehavior defaultNodeBehavior = DefaultNodeBehavior.MatchAll);

    bool IsSatisfiedBy<T>(string? query, T activity, IParsableActivityReader<T> reader, DefaultNodeBehavior defaultNodeBehavior = DefaultNodeBehavior.MatchAll);
}

public class QueryEvaluationService(MTGrammarWrapper parser) : IQueryEvaluationService
{
    public bool IsValid(string? query, out string? error) => parser.TryParse(query, out _, out error);

    public bool IsSatisfiedBy(string? query, IParsableActivity activity, DefaultNodeBehavior defaultNodeBehavior = DefaultNodeBehavior.MatchAll) =>
        QueryEvaluator.IsSatisfiedBy(parser.Parse(query), activity, defaultNodeBehavior);

    public bool IsSatisfiedBy<T>(string? query, T activity, IParsableActivityReader<T> reader, DefaultNodeBehavior defaultNodeBehavior = DefaultNodeBehavior.MatchAll) =>
        QueryEvaluator.IsSatisfiedBy(parser.Parse(query), activity, reader, defaultNodeBehavior);
}

public class CyveTorGrammarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<MTGrammarWrapper>().AsSelf().SingleInstance().IfNotRegistered(typeof(MTGrammarWrapper));
        builder.RegisterType<QueryEvaluationService>().As<IQueryEvaluationService>().SingleInstance();
    }
}
