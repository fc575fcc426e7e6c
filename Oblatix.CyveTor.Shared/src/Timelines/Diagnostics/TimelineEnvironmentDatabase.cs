using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Shared.Timelines.Diagnostics;

/// <summary>
/// Keeps one TimelineEnvironment per environment id, in the timeline database.
/// </summary>
public class TimelineEnvironmentDatabase
{
    private readonly ITimelineDatabase _store;

    public TimelineEnvironmentDatabase(ITimelineDatabase store)
    {
        _store = store;
    }

    public async Task<TimelineEnvironment?> GetAsync(string? environmentId, CancellationToken cancellationToken = default)
    {
        if (environmentId == null)
            return null;
        var all = await _store.GetEnvironmentsAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(e => string.Equals(e.Environment.EnvironmentId, environmentId, StringComparison.OrdinalIgnoreCase));
    }

    public Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken = default) =>
        _store.GetEnvironmentsAsync(cancellationToken);

    /// <summary>
    /// Stores the environment as its device reported it, keeping the display name already given.
    /// </summary>
    public async Task<TimelineEnvironment?> CreateOrUpdateSystemEnvironmentAsync(SystemEnvironment environment, int? ownerId,
        bool isExternal, CancellationToken cancellationToken = default)
    {
        if (environment.EnvironmentId == null)
            return null;

        var existing = await GetAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false);
        if (existing != null && EnvironmentsEqual(existing.Environment, environment) && existing.OwnerId == (ownerId ?? existing.OwnerId))
            return existing;

        var updated = new TimelineEnvironment(environment, ownerId ?? existing?.OwnerId, existing?.GivenDisplayName,
            isExternal, TimeProviders.Clock.DateTimeUtcNow(), existing?.Timestamp.Next() ?? RandomSequence.Zero.Next());
        await _store.SaveEnvironmentAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    public async Task<TimelineEnvironment> CreateOrUpdateDeviceDisplayNameAsync(string environmentId, string? deviceDisplayName,
        int? ownerId, bool isExternal = false, CancellationToken cancellationToken = default)
    {
        var existing = await GetAsync(environmentId, cancellationToken).ConfigureAwait(false);
        var environment = existing?.Environment ?? new SystemEnvironment { { "environmentId", environmentId } };
        var updated = new TimelineEnvironment(environment, ownerId ?? existing?.OwnerId,
            string.IsNullOrWhiteSpace(deviceDisplayName) ? null : deviceDisplayName.Trim(),
            existing?.IsExternal ?? isExternal, TimeProviders.Clock.DateTimeUtcNow(),
            existing?.Timestamp.Next() ?? RandomSequence.Zero.Next());
        await _store.SaveEnvironmentAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// True when both hold the same keys with the same values as text (both null counts as equal).
    /// </summary>
    public static bool EnvironmentsEqual(SystemEnvironment? a, SystemEnvironment? b)
    {
        if (a == null || b == null)
            return a == null && b == null;
        var left = a.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString(), StringComparer.OrdinalIgnoreCase);
        var right = b.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString(), StringComparer.OrdinalIgnoreCase);
        return left.Count == right.Count && left.All(kv => right.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }
}
