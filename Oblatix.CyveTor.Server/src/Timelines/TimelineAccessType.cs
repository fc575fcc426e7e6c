/*
 * Four kinds of timeline access: read, write, write without a lock, and editing of content.
 */
namespace Oblatix.CyveTor.Server.Timelines;

public enum TimelineAccessType
{
	Read,		
	Write,		
	WriteNoLock,		
	EditContent,		
}
