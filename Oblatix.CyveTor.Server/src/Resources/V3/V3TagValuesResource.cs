/*
 * Tag values submitted for an activity: name, notes and optional time interval.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TagValuesResource
{
    public string? Name { get; set; }
    public string? Notes { get; set; }
    public V3TimeIntervalResource? TimeInterval { get; set; }
}
