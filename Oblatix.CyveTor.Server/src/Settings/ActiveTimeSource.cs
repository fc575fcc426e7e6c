/*
 * Four choices for where active time comes from: computer usage, tags, both of them, or active
 * computer usage.
 */
namespace Oblatix.CyveTor.Server.Settings;

public enum ActiveTimeSource
{
	ComputerUsage,		
	Tag,		
	Both,		
	ActiveComputerUsage,		
}
