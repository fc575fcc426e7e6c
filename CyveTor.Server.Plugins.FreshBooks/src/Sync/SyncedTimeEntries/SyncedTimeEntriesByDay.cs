/*
 * Holds one day's synced time entry ids. CreateNew builds a row with Id 0, no Timestamp and
 * UpdatedUtcTime taken from Clock. CreateDto copies the fields into the storage document and
 * formats Timestamp as a string.
 */
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;

public record SyncedTimeEntriesByDay(
    int Id,
    DateOnly Date,
    int[] SyncedTimeEntryIds,
    Oblatix.CyveTor.Shared.RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    public static SyncedTimeEntriesByDay CreateNew(DateOnly syncDate, int[] syncedTimeEntryIds)
        => new(0, syncDate, syncedTimeEntryIds, null, Clock.DateTimeUtcNow());

    public SyncedTimeEntriesByDayDocument CreateDto(int? ownerId)
        => new(Id, ownerId, Date, SyncedTimeEntryIds, Timestamp?.Format(), UpdatedUtcTime);
}
