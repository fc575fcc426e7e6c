/*
 * Says whether a tag combination list is entered manually or is read from a file.
 */
namespace Oblatix.CyveTor.Server.TagCombinationLists;

public enum TagCombinationListSourceType
{
	Manual,		
	File,		
}
