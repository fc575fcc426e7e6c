/*
 * Storable form of one day's synced ids, with settable properties, as built by
 * SyncedTimeEntriesByDay.CreateDto. CreateFromDocument turns it back into the record by parsing
 * the timestamp text and leaving the owner id behind.
 */
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;

public class SyncedTimeEntriesByDayDocument(
    int id,
    int? ownerId,
    DateOnly syncDate,
    long[] syncedTimeEntryIds,
    string? timestamp,
    DateTime updatedUtcTime)
{
    public int Id { get; set; } = id;
    public int? OwnerId { get; set; } = ownerId;
    public DateOnly SyncDate { get; set; } = syncDate;
    public long[] SyncedTimeEntryIds { get; set; } = syncedTimeEntryIds;
    public string? Timestamp { get; set; } = timestamp;
    public DateTime UpdatedUtcTime { get; set; } = updatedUtcTime;

    public SyncedTimeEntriesByDay CreateFromDocument() => new(Id,
        SyncDate,
        SyncedTimeEntryIds,
        RandomSequence.Parse(Timestamp),
        UpdatedUtcTime);
}
