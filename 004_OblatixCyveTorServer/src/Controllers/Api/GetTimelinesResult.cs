/*
 * Two result holders for the timeline API handlers; each sets its get-only properties once, in its
 * constructor. TimelineHandlerHelper.GetTimelineAsync builds GetTimelineResult from the checked
 * timeline, its environment, its owner and its lock state.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class GetTimelinesResult
{
	public Timeline[] Timelines { get; }
	public TimelineEnvironment[] TimelineEnvironments { get; }
	public IReadOnlyDictionary<int, ServerUser> Users { get; }

	public GetTimelinesResult(Timeline[] timelines, TimelineEnvironment[] timelineEnvironments, IReadOnlyDictionary<int, ServerUser> users)
	{
		Timelines = timelines;
		TimelineEnvironments = timelineEnvironments;
		Users = users;
	}
}

public class GetTimelineResult
{
	public Timeline Timeline { get; }
	/// <summary>
	/// Null when the timeline has no EnvironmentId, as returned by AssertTimelineAccessAsync.
	/// </summary>
	public TimelineEnvironment TimelineEnvironment { get; }
	public ServerUser Owner { get; }
	/// <summary>
	/// Read from the lock service when the result is built, so it can go stale.
	/// </summary>
	public bool IsUpdating { get; }

	public GetTimelineResult(Timeline timeline, TimelineEnvironment timelineEnvironment, ServerUser owner, bool isUpdating)
	{
		Timeline = timeline;
		TimelineEnvironment = timelineEnvironment;
		Owner = owner;
		IsUpdating = isUpdating;
	}
}
