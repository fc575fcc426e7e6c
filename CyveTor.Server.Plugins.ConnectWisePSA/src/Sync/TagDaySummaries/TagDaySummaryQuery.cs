/*
 * Selects tag day summaries by user ids and a date range.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;

public record TagDaySummaryQuery(int[] UserIds, DateOnly From, DateOnly To);
