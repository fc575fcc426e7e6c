/*
 * Pairs a Harvest time entry id with its spent date, saved to mark the entry as synced.
 */
namespace CyveTor.Server.Plugins.Harvest.Sync.Update;

public record HarvestTimeEntrySave(DateOnly Date, long TimeEntryId);
