/*
 * Holds the result of matching day summaries to tasks: the entries ready to sync, and the
 * summaries that found no task.
 */
using System;
using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;

namespace CyveTor.Server.Plugins.Scoro.Sync.LocalTime;

public record LocalTimeEntries(LocalTimeEntry[] Entries, TagDaySummary[] Missing);

public record LocalTimeEntry(
    int ScoroUserId,
    DateOnly Date,
    int EventId,
    string Notes,
    TimeSpanMinutes Duration
);
