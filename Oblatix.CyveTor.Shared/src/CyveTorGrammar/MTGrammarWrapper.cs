namespace Oblatix.CyveTor.Shared.CyveTorGrammar;

/// <summary>
/// Parses activity queries (see <see cref="QueryParser"/>), keeping recently parsed queries.
/// Registered as a single instance.
/// </summary>
public class MTGrammarWrapper
{
    private readonly LruCache<string, QueryNode> _parsed = new(capacity: 1000);

    /// <summary>The parsed query; throws <see cref="QueryParseException"/> when it is not valid.</summary>
    public QueryNode Parse(string? query) =>
        string.IsNullOrWhiteSpace(query) ? new QueryNode.Empty() : _parsed.GetOrAdd(query, QueryParser.Parse);

    public bool TryParse(string? query, out QueryNode node, out string? error)
    {
        try
        {
            node = Parse(query);
            error = null;
            return true;
        }
        catch (QueryParseException e)
        {
            node = new QueryNode.Empty();
            error = e.Message;
            return false;
        }
    }
}
