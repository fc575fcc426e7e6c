namespace Oblatix.CyveTor.Shared.Timelines.ExternalSources;

/// <summary>
/// A group (e.g. a calendar) of activities read from an outside source; Color is "r,g,b" or hex.
/// </summary>
public record ExternalSourceGroup(string GroupId, string Name, string? Color);

/// <summary>
/// An activity read from an outside source (e.g. a calendar event) for an external timeline.
/// </summary>
public record ExternalSourceActivity(
    string ActivityId,
    ExternalSourceGroup Group,
    string Name,
    string? Notes,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime)
{
    /// <summary>
    /// The activity's name with its group, e.g. "Weekly meeting (Calendar)".
    /// </summary>
    public string GetTooltipDescription() => $"{Name} ({Group.Name})";

    /// <summary>
    /// The activity's notes, or its name when it has none.
    /// </summary>
    public string GetDetailsDescription() => string.IsNullOrEmpty(Notes) ? Name : Notes;
}

/// <summary>
/// Reads the activities of an external timeline for a time range (local times of the caller).
/// </summary>
public interface IExternalSourceActivityReader
{
    Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime,
        CancellationToken cancellationToken);
}
