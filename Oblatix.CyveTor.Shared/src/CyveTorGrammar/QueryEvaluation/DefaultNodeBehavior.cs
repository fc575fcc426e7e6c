namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

/// <summary>How a term without a prefix (no #, @, $ or /) is evaluated.</summary>
public enum DefaultNodeBehavior
{
    /// <summary>It matches when any text of the activity matches.</summary>
    MatchAll,
    /// <summary>It matches nothing: only prefixed terms count.</summary>
    Exclude,
}
