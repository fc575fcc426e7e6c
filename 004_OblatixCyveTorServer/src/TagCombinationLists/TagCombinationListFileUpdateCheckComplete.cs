/*
 * Empty class with no members; only its type carries meaning.
 */
namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListFileUpdateCheckComplete
{
}
