/*
 * Nullable start time paired with an integer `Duration`.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TimeIntervalResource
{
    public DateTimeOffset? Start { get; set; }
    public int Duration { get; set; }
}
