namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

/// <summary>Evaluates a parsed query on an activity's texts.</summary>
public static class QueryEvaluator
{
    /// <summary>
    /// True when the activity satisfies the query. The empty query is satisfied by every activity.
    /// A "billable" test on an activity that does not tell is not satisfied.
    /// </summary>
    public static bool IsSatisfiedBy(
        QueryNode query,
        Func<QueryField, IEnumerable<string?>> texts,
        Func<bool?> isBillable,
        DefaultNodeBehavior defaultNodeBehavior) =>
        query switch
        {
            QueryNode.Empty => true,
            QueryNode.And and => IsSatisfiedBy(and.Left, texts, isBillable, defaultNodeBehavior)
                                 && IsSatisfiedBy(and.Right, texts, isBillable, defaultNodeBehavior),
            QueryNode.Or or => IsSatisfiedBy(or.Left, texts, isBillable, defaultNodeBehavior)
                               || IsSatisfiedBy(or.Right, texts, isBillable, defaultNodeBehavior),
            QueryNode.Not not => !IsSatisfiedBy(not.Operand, texts, isBillable, defaultNodeBehavior),
            QueryNode.Billable billable => isBillable() == billable.IsBillable,
            QueryNode.Term { Field: QueryField.Any } when defaultNodeBehavior == DefaultNodeBehavior.Exclude => false,
            QueryNode.Term term => texts(term.Field).Any(term.Matches),
            _ => throw new ArgumentOutOfRangeException(nameof(query), query, "Unknown query node."),
        };

    public static bool IsSatisfiedBy(QueryNode query, IParsableActivity activity, DefaultNodeBehavior defaultNodeBehavior) =>
        IsSatisfiedBy(
            query,
            field => Texts(field, activity.DisplayName, activity.Notes, activity.GroupKey, activity.GroupDisplayName, activity.FolderName),
            () => activity.IsBillable,
            defaultNodeBehavior);

    public static bool IsSatisfiedBy<T>(QueryNode query, T activity, IParsableActivityReader<T> reader, DefaultNodeBehavior defaultNodeBehavior) =>
        IsSatisfiedBy(
            query,
            field => Texts(field, reader.DisplayName(activity), reader.Notes(activity), reader.GroupKey(activity), reader.GroupDisplayName(activity), reader.FolderName(activity)),
            () => reader.IsBillable(activity),
            defaultNodeBehavior);

    private static IEnumerable<string?> Texts(QueryField field, string? displayName, string? notes, string? groupKey, string? groupDisplayName, string? folderName) =>
        field switch
        {
            QueryField.Tags => [displayName],
            QueryField.Notes => [notes],
            QueryField.Group => [groupKey, groupDisplayName],
            QueryField.Folder => [folderName],
            _ => [displayName, notes, groupKey, groupDisplayName, folderName],
        };
}
