namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>
/// Lookup key for both registries; its record equality makes it usable as a cache key.
/// </summary>
public record TimelineViewPropertiesKey(string EnvironmentId, string TimelineType);
