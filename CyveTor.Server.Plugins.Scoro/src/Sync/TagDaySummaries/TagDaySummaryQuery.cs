/*
 * Immutable query holding a set of user ids and a From–To date range.
 */
using System;

namespace CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;


public record TagDaySummaryQuery(
        int[] UserIds
        , DateOnly From
        , DateOnly To
    );
