/*
 * Holds timelines, their environments and a user map keyed by integer. Each array and the
 * dictionary are stored as passed, without copying.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class GetTimelinesResult(
    Timeline[] timelines,
    TimelineEnvironment[] timelineEnvironments, 
    IReadOnlyDictionary<int, ServerUser> users)
{
    public Timeline[] Timelines { get; } = timelines;

    public TimelineEnvironment[] TimelineEnvironments { get; } = timelineEnvironments;

    public IReadOnlyDictionary<int, ServerUser> Users { get; } = users;
}
