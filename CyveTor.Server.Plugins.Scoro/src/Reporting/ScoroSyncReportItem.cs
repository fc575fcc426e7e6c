/*
 * Records one synced entry: both users, a tag, an optional event id, the date, the old and new
 * durations, any error text and the time it was synced.
 */
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.Scoro.Reporting;

public record ScoroSyncReportItem(
    ScoroReportUser     ScoroUser,
    CyveTorUser       CyveTorUser,
    string              Tag,
    int?                EventId,
    DateOnly            Date,
    TimeSpanMinutes?    OldDuration,
    TimeSpanMinutes?    NewDuration,
    string?             Exception,
    DateTime            SyncUtcTime
);
