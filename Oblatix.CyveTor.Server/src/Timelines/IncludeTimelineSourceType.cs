/*
 * Filters timelines by source. External admits timelines that have a Source, and AutoTag admits
 * the CyveTor/AutoTags schema, which is rejected first, even when External is true.
 */
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

public record IncludeTimelineSourceType(bool External, bool AutoTag)
{
	public static readonly IncludeTimelineSourceType All = new (true, true);

	public static readonly IncludeTimelineSourceType WithPublicChangeLog = new (false, false);

	public static readonly IncludeTimelineSourceType WithPublicChangeLogAndExternal = new (true, false);

	public bool Includes(Timeline timeline)
	{
		if(!AutoTag && timeline.Schema.Type.Name == "CyveTor/AutoTags")
			return false;

		return External || timeline.Source == null;
	}
}
