using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;

// @formatter:off
public record SyncedTimeEntriesByDay(
    int Id,
    DateOnly Date,
    int[] SyncedTimeEntryIds,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    /// <summary>
    /// An Id of 0 and a null Timestamp mark a record that has not been stored yet. UpdatedUtcTime
    /// is taken from the Clock when the record is created.
    /// </summary>
    public static SyncedTimeEntriesByDay CreateNew(DateOnly syncDate, int[] syncedTimeEntryIds) => new(0,
        syncDate,
        syncedTimeEntryIds,
        null,
        Clock.DateTimeUtcNow());

    /// <summary>
    /// The owner is not part of the record, so the caller supplies it for each document.
    /// </summary>
    public SyncedTimeEntriesByDayDocument CreateDto(int? ownerId) => new(Id,
        ownerId,
        Date,
        SyncedTimeEntryIds,
        Timestamp?.Format(),
        UpdatedUtcTime);
}
// @formatter:on
