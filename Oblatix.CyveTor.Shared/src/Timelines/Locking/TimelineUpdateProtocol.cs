namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// How a timeline's device sends its updates: V3 changes, or legacy V2 activity updates whose
/// entities are known by the device's source ids.
/// </summary>
public enum TimelineUpdateProtocol
{
    Changes,
    SourceIds
}
