/*
 * Turns the edited combination dictionary into the two arrays the service stores: the parsed,
 * deduplicated combinations and a flat unparsed list.
 */
using System.Linq;
using Oblatix.CyveTor.Shared.Tags.TagsParser;

namespace Oblatix.CyveTor.Server.TagCombinationLists
{
    public static class TagCombinationListServiceHelper
    {
        public static (string[] TagCombinations, string[] UnparsedTagCombinations) GetTagCombinations(Dictionary<string[], string[]> tagCombinations)
        {
            return (TagCombinations.GetDistinctAndSingleCaseTagCombinations(tagCombinations), GetUnparsedTagCombinations(tagCombinations));
        }

        /// <summary>
        /// Entries with an empty key contribute their non-blank values first, deduplicated. Each
        /// other entry adds its key and values, deduplicated, with "" before it. Example: {[]:
        /// ["x"," "], ["a"]: ["b","a"]} gives ["x", "", "a", "b"].
        /// </summary>
        public static string[] GetUnparsedTagCombinations(Dictionary<string[], string[]> tagCombinations)
        {
            List<string> unparsedTagCombinations = new List<string>();
            var unusableTags = tagCombinations
                .Where(kv=> kv.Key.Length == 0).SelectMany(kv => kv.Value)
                .Where(kv => kv.Trim() != "").Distinct().ToArray();

            unparsedTagCombinations.AddRange(unusableTags);

            var combinations = tagCombinations.Where(kv => kv.Key.Length != 0);
            foreach (var (key, value) in combinations)
            {
                // "" separates groups, and it is skipped when nothing precedes the group, so the
                // result never starts with a separator.
                if (unparsedTagCombinations.Count > 0)
                {
                    unparsedTagCombinations.Add("");
                }
                var combination = key.Concat(value).Distinct().ToArray();
                unparsedTagCombinations.AddRange(combination);
            }

            return unparsedTagCombinations.ToArray();
        }
    }
}
