/*
 * Mutable storage form of SyncedTimeEntriesByDay that adds an optional OwnerId and keeps Timestamp
 * as a string. CreateFromDocument rebuilds the record through RandomSequence.Parse and drops
 * OwnerId, so the id, date, ids and update time round-trip with CreateDto.
 */
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;

public class SyncedTimeEntriesByDayDocument(
    int id,
    int? ownerId,
    DateOnly syncDate,
    int[] syncedTimeEntryIds,
    string? timestamp,
    DateTime updatedUtcTime)
{
    public int Id { get; set; } = id;

    public int? OwnerId { get; set; } = ownerId;

    public DateOnly SyncDate { get; set; } = syncDate;

    public int[] SyncedTimeEntryIds { get; set; } = syncedTimeEntryIds;

    public string? Timestamp { get; set; } = timestamp;

    public DateTime UpdatedUtcTime { get; set; } = updatedUtcTime;

    public SyncedTimeEntriesByDay CreateFromDocument() =>
        new(Id, SyncDate, SyncedTimeEntryIds, RandomSequence.Parse(Timestamp),
            UpdatedUtcTime);
}
