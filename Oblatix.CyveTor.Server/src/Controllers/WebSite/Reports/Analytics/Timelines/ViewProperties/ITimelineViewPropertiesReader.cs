namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>
/// Looks up how a timeline and its environment are shown, by environment id and schema name.
/// </summary>
public interface ITimelineViewPropertiesReader
{
    TimelineViewProperties GetTimelineViewProperties(TimelineViewPropertiesKey key);

    EnvironmentViewProperties GetEnvironmentViewProperties(TimelineViewPropertiesKey key);
}
