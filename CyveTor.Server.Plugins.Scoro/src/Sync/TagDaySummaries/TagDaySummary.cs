/*
 * Immutable record of one user's duration on one date under one tag, compared by value.
 */
using System;
using Oblatix.CyveTor.Shared.Time;


namespace CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;


/// <summary>
/// ScoroTaskId is nullable, so a summary may carry no task.
/// </summary>
public record TagDaySummary(
        int ScoroUserId
    ,   DateOnly Date
    ,   int? ScoroTaskId
    ,   bool IsBillable
    ,   string Notes
    ,   TimeSpanMinutes Duration
    ,   string Tag
);
