namespace Oblatix.CyveTor.Shared.Tags.TagsParser;

/// <summary>
/// The stored form of an allowed tag combination list: one flat list holding first the
/// combinations for everyone, then per user list a block of "@name" entries followed by its
/// combinations, blocks separated by an empty entry.
/// </summary>
public static class TagCombinations
{
    /// <summary>
    /// Normalizes every combination (see TagUtil) and leaves out repeats within a block; a tag
    /// that is the same as one seen before in other casing takes the first casing seen.
    /// Throws InvalidTagNameException for a combination with an invalid tag.
    /// </summary>
    public static string[] GetDistinctAndSingleCaseTagCombinations(Dictionary<string[], string[]> tagCombinationsByUsers)
    {
        var casing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        string[] Normalize(IEnumerable<string> combinations) => combinations
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c =>
            {
                var parts = c.Split(',');
                var invalid = parts.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && !TagUtil.IsValidTag(p));
                if (invalid != null)
                    throw new InvalidTagNameException($"Invalid tag '{invalid.Trim()}' in '{c.Trim()}'.");
                return TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(c)
                    .Select(t => casing.TryAdd(t, t) ? t : casing[t])
                    .GetDisplayKey();
            })
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var (users, combinations) in tagCombinationsByUsers.Where(kv => kv.Key.Length == 0))
            result.AddRange(Normalize(combinations));

        foreach (var (users, combinations) in tagCombinationsByUsers.Where(kv => kv.Key.Length > 0))
        {
            var names = users
                .Select(u => u.Trim().TrimStart('@').Trim())
                .Where(u => u.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(u => LineParser.UserPrefix + u)
                .ToArray();
            if (names.Length == 0)
                continue;
            if (result.Count > 0)
                result.Add("");
            result.AddRange(names);
            result.AddRange(Normalize(combinations));
        }

        return result.ToArray();
    }

    /// <summary>
    /// The combinations one user may use: those for everyone and those of every block naming the
    /// user or one of the user's teams (names compared ignoring case), without repeats.
    /// </summary>
    public static string[] GetForTeamOrUser(string[] tagCombinations, string username, ISet<string> teamNames)
    {
        var result = new List<string>();
        var names = new List<string>();
        var blockApplies = true;
        var inHeader = false;

        foreach (var entry in tagCombinations)
        {
            if (entry.Length == 0)
            {
                names.Clear();
                inHeader = false;
                blockApplies = false;
                continue;
            }

            if (entry.StartsWith(LineParser.UserPrefix, StringComparison.Ordinal))
            {
                if (!inHeader)
                    names.Clear();
                inHeader = true;
                names.Add(entry[LineParser.UserPrefix.Length..]);
                blockApplies = names.Any(n => string.Equals(n, username, StringComparison.OrdinalIgnoreCase) || teamNames.Contains(n));
                continue;
            }

            inHeader = false;
            if (blockApplies)
                result.Add(entry);
        }

        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
