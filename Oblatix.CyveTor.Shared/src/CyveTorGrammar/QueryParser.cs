using System.Text;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Shared.CyveTorGrammar;

/// <summary>
/// Parses the activity query language:
/// <code>
/// query   := or
/// or      := and (("|" | "OR") and)*
/// and     := unary (("&amp;" | "AND")? unary)*      terms side by side must all match
/// unary   := ("!" | "-" | "NOT") unary | primary
/// primary := "(" or ")" | "is:billable" | "is:unbillable" | prefix? (word | "quoted")
/// prefix  := "#" tags | "@" group | "$" notes | "/" folder
/// </code>
/// A word matches text containing it (ignoring case); a quoted text is a regular expression
/// (a quote inside is written twice or as \"). Example: <c>#"(?i:^Project A)" !@outlook</c>.
/// </summary>
public sealed class QueryParser
{
    private readonly string _query;
    private int _position;

    private QueryParser(string query)
    {
        _query = query;
    }

    public static QueryNode Parse(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return new QueryNode.Empty();
        }

        var parser = new QueryParser(query);
        var node = parser.ParseOr();
        parser.SkipWhiteSpace();
        if (!parser.AtEnd)
        {
            throw parser.Error(parser.Current == ')' ? "unexpected ')'" : "unexpected text");
        }

        return node;
    }

    private bool AtEnd => _position >= _query.Length;
    private char Current => _query[_position];

    private QueryNode ParseOr()
    {
        var left = ParseAnd();
        while (true)
        {
            SkipWhiteSpace();
            if (TryTake("|") || TryTakeKeyword("OR"))
            {
                left = new QueryNode.Or(left, ParseAnd());
            }
            else
            {
                return left;
            }
        }
    }

    private QueryNode ParseAnd()
    {
        var left = ParseUnary();
        while (true)
        {
            SkipWhiteSpace();
            if (AtEnd || Current is ')' or '|' || PeekKeyword("OR"))
            {
                return left;
            }

            if (!TryTake("&"))
            {
                TryTakeKeyword("AND");
            }

            left = new QueryNode.And(left, ParseUnary());
        }
    }

    private QueryNode ParseUnary()
    {
        SkipWhiteSpace();
        if (TryTake("!") || TryTake("-") || TryTakeKeyword("NOT"))
        {
            return new QueryNode.Not(ParseUnary());
        }

        return ParsePrimary();
    }

    private QueryNode ParsePrimary()
    {
        SkipWhiteSpace();
        if (AtEnd)
        {
            throw Error("a term is missing");
        }

        if (TryTake("("))
        {
            var inner = ParseOr();
            SkipWhiteSpace();
            if (!TryTake(")"))
            {
                throw Error("')' is missing");
            }

            return inner;
        }

        var field = Current switch
        {
            '#' => QueryField.Tags,
            '@' => QueryField.Group,
            '$' => QueryField.Notes,
            '/' => QueryField.Folder,
            _ => QueryField.Any,
        };
        if (field != QueryField.Any)
        {
            _position++;
        }

        if (!AtEnd && Current == '"')
        {
            var pattern = ReadQuoted();
            ValidateRegex(pattern);
            return new QueryNode.Term(field, pattern, true);
        }

        var word = ReadWord();
        if (word.Length == 0)
        {
            throw Error("a term is missing");
        }

        if (field == QueryField.Any && word.Equals("is:billable", StringComparison.OrdinalIgnoreCase))
        {
            return new QueryNode.Billable(true);
        }

        if (field == QueryField.Any && word.Equals("is:unbillable", StringComparison.OrdinalIgnoreCase))
        {
            return new QueryNode.Billable(false);
        }

        return new QueryNode.Term(field, word, false);
    }

    private string ReadQuoted()
    {
        var start = _position;
        _position++;
        var text = new StringBuilder();
        while (!AtEnd)
        {
            var c = Current;
            if (c == '\\' && _position + 1 < _query.Length && _query[_position + 1] == '"')
            {
                text.Append('"');
                _position += 2;
            }
            else if (c == '"' && _position + 1 < _query.Length && _query[_position + 1] == '"')
            {
                text.Append('"');
                _position += 2;
            }
            else if (c == '"')
            {
                _position++;
                return text.ToString();
            }
            else
            {
                text.Append(c);
                _position++;
            }
        }

        _position = start;
        throw Error("the closing quote is missing");
    }

    private string ReadWord()
    {
        var start = _position;
        while (!AtEnd && !char.IsWhiteSpace(Current) && Current is not ('(' or ')' or '|' or '&' or '"'))
        {
            _position++;
        }

        return _query[start.._position];
    }

    private void ValidateRegex(string pattern)
    {
        try
        {
            _ = new Regex(pattern);
        }
        catch (ArgumentException e)
        {
            throw Error("invalid regular expression: " + e.Message);
        }
    }

    private void SkipWhiteSpace()
    {
        while (!AtEnd && char.IsWhiteSpace(Current))
        {
            _position++;
        }
    }

    private bool TryTake(string token)
    {
        if (string.CompareOrdinal(_query, _position, token, 0, token.Length) == 0)
        {
            _position += token.Length;
            return true;
        }

        return false;
    }

    private bool PeekKeyword(string keyword) =>
        _position + keyword.Length <= _query.Length
        && string.CompareOrdinal(_query, _position, keyword, 0, keyword.Length) == 0
        && (_position + keyword.Length == _query.Length || char.IsWhiteSpace(_query[_position + keyword.Length]) || _query[_position + keyword.Length] == '(');

    private bool TryTakeKeyword(string keyword)
    {
        if (!PeekKeyword(keyword))
        {
            return false;
        }

        _position += keyword.Length;
        return true;
    }

    private QueryParseException Error(string problem) => new(_query, _position, problem);
}
