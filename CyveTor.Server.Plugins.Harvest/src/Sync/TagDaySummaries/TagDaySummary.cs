using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;

/// <summary>
/// A single (Harvest user, date, tag) tuple with its project / task assignment and duration.
/// </summary>
public record TagDaySummary(
    long HarvestUserId,
    DateOnly Date,
    long? ProjectId,
    long? TaskId,
    bool IsBillable,
    string? Notes,
    TimeOnly? StartTime,
    TimeOnly? EndTime,
    TimeSpanMinutes Duration,
    string Tag);
