/*
 * Holds the result of one sync run: its items, the sync time window, an optional sent time and
 * timestamp, and the last update time. CreateNew builds a fresh report from items and a window,
 * and CreateDto maps a report, item by item, into a ScoroSyncReportDocument that also carries an
 * owner id.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Scoro.Reporting.Database;

namespace CyveTor.Server.Plugins.Scoro.Reporting;

public record ScoroSyncReport(
    int                        Id,
    ScoroSyncReportItem[]      SyncReportItems,
    DateTime?                  SentUtcTime,
    DateTime                   SyncStartUtcTime,
    DateTime                   SyncEndUtcTime,
    RandomSequence?            Timestamp,
    DateTime                   UpdatedUtcTime
)
{
    public static ScoroSyncReport CreateNew(
        ScoroSyncReportItem[] items,
        DateTime             syncStartUtcTime,
        DateTime             syncEndUtcTime
    )
    {
        // A new report starts with Id 0 and no sent time or timestamp; its update time is read
        // from Clock when it is created.
        return new ScoroSyncReport(
            0,
            items,
            null,
            syncStartUtcTime,
            syncEndUtcTime,
            null,
            Clock.DateTimeUtcNow()
        );
    }

    public ScoroSyncReportDocument CreateDto(int? ownerId)
    {
        var items = SyncReportItems.Select(ScoroSyncReportItemDocument.ToDocument).ToArray();
        // Timestamp is stored as formatted text, and stays null when no timestamp is set.
        return new ScoroSyncReportDocument(
            Id,
            ownerId,
            items,
            SentUtcTime,
            SyncStartUtcTime,
            SyncEndUtcTime,
            Timestamp?.Format(),
            UpdatedUtcTime
        );
    }
}
