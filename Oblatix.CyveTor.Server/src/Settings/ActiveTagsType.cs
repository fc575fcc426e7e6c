/*
 * Selects which tags count as active: all tags, only a listed set, or all except a listed set.
 */
namespace Oblatix.CyveTor.Server.Settings;

public enum ActiveTagsType
{
	All,		
	OnlyFollowing,		
	AllExceptFollowing,		
}
