namespace Oblatix.CyveTor.Shared.Tags.TagsParser;

/// <summary>
/// Reads an allowed tag combination list written as text: one tag combination a line. A line
/// starting with "@" names a user or team (e.g. "@jane" or "@Sales"); the "@" lines at the start
/// of a block make the block's combinations apply to those users and teams only. Blocks are
/// separated by empty lines; a block without "@" lines applies to everyone.
/// </summary>
public static class LineParser
{
    public const string UserPrefix = "@";

    public static Dictionary<string[], string[]> ParseTagCombinationLists(string? content)
    {
        var result = new Dictionary<string[], string[]>();
        var everyone = new List<string>();
        var users = new List<string>();
        var combinations = new List<string>();

        void EndBlock()
        {
            if (users.Count == 0)
                everyone.AddRange(combinations);
            else
                result.Add(users.ToArray(), combinations.ToArray());
            users = new List<string>();
            combinations = new List<string>();
        }

        foreach (var rawLine in (content ?? "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                EndBlock();
                continue;
            }

            if (line.StartsWith(UserPrefix, StringComparison.Ordinal))
            {
                if (combinations.Count > 0)
                    EndBlock();
                var name = line[UserPrefix.Length..].Trim();
                if (name.Length > 0)
                    users.Add(UserPrefix + name);
            }
            else
            {
                combinations.Add(line);
            }
        }
        EndBlock();

        if (everyone.Count > 0 || result.Count == 0)
            result.Add([], everyone.ToArray());
        return result;
    }
}
