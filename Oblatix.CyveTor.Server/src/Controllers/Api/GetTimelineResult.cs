/*
 * Carries a loaded timeline with its optional environment, its owner and whether it is being
 * updated. Deconstruction yields only the timeline and the environment, so owner and update state
 * must be read through the properties.
 */
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class GetTimelineResult(
    Timeline timeline,
    TimelineEnvironment? timelineEnvironment,
    ServerUser owner,
    bool isUpdating)
{
    public Timeline Timeline { get; } = timeline;

    public TimelineEnvironment? TimelineEnvironment { get; } = timelineEnvironment;

    public ServerUser Owner { get; } = owner;

    public bool IsUpdating { get; } = isUpdating;

    public void Deconstruct(out Timeline timeline, out TimelineEnvironment? timelineEnvironment)
    {
        timeline = Timeline;
        timelineEnvironment = TimelineEnvironment;
    }
}
