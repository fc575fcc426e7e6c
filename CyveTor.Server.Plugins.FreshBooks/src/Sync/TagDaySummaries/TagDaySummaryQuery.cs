/*
 * Record holding user ids and From/To dates; record equality compares UserIds by array reference,
 * not by contents.
 */
using System;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;

public record TagDaySummaryQuery(int[] UserIds, DateOnly From, DateOnly To);
