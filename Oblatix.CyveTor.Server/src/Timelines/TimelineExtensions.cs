/*
 * Grants activity reads under view access when a timeline has a public change log, is private and
 * owned by the current user, or uses the AutoTags schema.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

public static class TimelineExtensions
{
	public static bool CanGetActivitiesFromTimelineWithViewAccess(this Timeline timeline, IUserAccessor userAccessor)
	{
		return timeline.PublicChangeLog != null
			|| (timeline.IsTimelinePrivate()
				? userAccessor.GetUserOrNull()?.UserId == timeline.OwnerId
				: false)
			|| timeline.Schema.Type.Name == "CyveTor/AutoTags"; // Because this is old behaviour we need to preserve
	}
}
