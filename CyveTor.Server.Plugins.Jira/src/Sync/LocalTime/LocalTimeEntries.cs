/*
 * Bundles local time entries with an array of tag-day summaries named Missing.
 */
using Oblatix.CyveTor.Shared;
using CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;

namespace CyveTor.Server.Plugins.Jira.Sync.LocalTime;

public record LocalTimeEntries(
    LocalTimeEntry[] Entries,
    TagDaySummary[] Missing);
