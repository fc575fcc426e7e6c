/*
 * Positional record with value equality; ProjectId and ServiceId may be null, and every other
 * field is a required constructor argument.
 */
using System;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;

public record TagDaySummary(
    int FreshBooksUserId,
    DateOnly Date,
    int? ProjectId,
    int? ServiceId,
    bool IsBillable,
    string Notes,
    TimeSpanMinutes Duration,
    string Tag);
