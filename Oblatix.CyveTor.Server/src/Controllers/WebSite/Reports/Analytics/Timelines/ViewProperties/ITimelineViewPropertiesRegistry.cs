namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>
/// Takes the rules that decide how timelines and environments are shown; the first matching rule
/// wins.
/// </summary>
public interface ITimelineViewPropertiesRegistry
{
    void RegisterTimelineViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch, TimelineViewProperties properties);

    void RegisterEnvironmentViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch, EnvironmentViewProperties properties);
}
