/*
 * Lets callers look up view properties straight from a Timeline. Both methods build the same key
 * from the timeline's environment id and schema type name, then delegate to the reader, so results
 * come from its registrations and cache.
 */
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

public static class TimelineViewPropertiesRegistryExtensions
{
    public static TimelineViewProperties GetTimelineViewProperties(this ITimelineViewPropertiesReader reader, 
        Timeline timeline) => reader.GetTimelineViewProperties(CreateViewPropertiesKey(timeline));

    public static EnvironmentViewProperties GetEnvironmentViewProperties(this ITimelineViewPropertiesReader reader,
        Timeline timeline) => reader.GetEnvironmentViewProperties(new TimelineViewPropertiesKey(timeline.EnvironmentId,
        timeline.Schema.Type.Name));

    private static TimelineViewPropertiesKey CreateViewPropertiesKey(Timeline timeline)
    {
        return new TimelineViewPropertiesKey(timeline.EnvironmentId, timeline.Schema.Type.Name);
    }
}
