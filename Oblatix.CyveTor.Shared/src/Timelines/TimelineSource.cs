namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Marks a timeline whose activities come from an outside source (a plugin's activity reader
/// registered under this name) instead of its change log.
/// </summary>
public record TimelineSource(string Name);
