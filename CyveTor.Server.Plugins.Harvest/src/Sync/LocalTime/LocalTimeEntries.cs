/*
 * Pairs time entries that can be synced with the day summaries that lacked a project or task id.
 */
using CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;

namespace CyveTor.Server.Plugins.Harvest.Sync.LocalTime;

public record LocalTimeEntries(LocalTimeEntry[] Entries, TagDaySummary[] Missing);
