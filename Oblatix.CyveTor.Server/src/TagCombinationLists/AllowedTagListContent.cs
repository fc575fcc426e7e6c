/*
 * The shape stored as JSON for the tag combination list: the parsed combinations plus their
 * unparsed text form.
 */
namespace Oblatix.CyveTor.Server.TagCombinationLists;

public record AllowedTagListContent(string[] TagCombinations, string[] UnparsedTagCombinations);
