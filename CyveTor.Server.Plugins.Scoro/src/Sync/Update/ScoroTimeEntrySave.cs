/*
 * Pairs a Scoro time entry id with the date it is stored under.
 */
namespace CyveTor.Server.Plugins.Scoro.Sync.Update;

public record ScoroTimeEntrySave(DateOnly Date, int TimeEntryId);
