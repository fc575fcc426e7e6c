/*
 * Carries the user ids and date range for selecting tag day summaries.
 */
namespace CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;

public record TagDaySummaryQuery(int[] UserIds, DateOnly From, DateOnly To);
