namespace Oblatix.CyveTor.Shared.CyveTorGrammar;

public class QueryParseException : FormatException
{
    public QueryParseException(string query, int position, string problem)
        : base($"Invalid query at {position}: {problem} ({query})")
    {
        Query = query;
        Position = position;
    }

    public string Query { get; }
    public int Position { get; }
}
