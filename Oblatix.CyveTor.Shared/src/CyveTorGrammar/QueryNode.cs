using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Shared.CyveTorGrammar;

/// <summary>Which text of an activity a query term looks at.</summary>
public enum QueryField
{
    /// <summary>A term without a prefix: any text of the activity.</summary>
    Any,
    /// <summary>"#": the tags (the activity's display name).</summary>
    Tags,
    /// <summary>"@": the group (application or website), by key or display name.</summary>
    Group,
    /// <summary>"$": the notes.</summary>
    Notes,
    /// <summary>"/": the folder of the group.</summary>
    Folder,
}

/// <summary>A parsed query: terms combined with and, or and not.</summary>
public abstract record QueryNode
{
    public sealed record And(QueryNode Left, QueryNode Right) : QueryNode;

    public sealed record Or(QueryNode Left, QueryNode Right) : QueryNode;

    public sealed record Not(QueryNode Operand) : QueryNode;

    /// <summary>The empty query.</summary>
    public sealed record Empty : QueryNode;

    /// <summary>"is:billable" or "is:unbillable".</summary>
    public sealed record Billable(bool IsBillable) : QueryNode;

    /// <summary>
    /// A term: a word matches text that contains it (ignoring case); a quoted term is a regular
    /// expression.
    /// </summary>
    public sealed record Term(QueryField Field, string Text, bool IsRegex) : QueryNode
    {
        private readonly Regex? _regex = IsRegex ? new Regex(Text, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)) : null;

        public bool Matches(string? value) =>
            value is not null && (_regex?.IsMatch(value) ?? value.Contains(Text, StringComparison.OrdinalIgnoreCase));
    }
}
