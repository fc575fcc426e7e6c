/*
 * Holds one ConnectWise sync run (its items, sync start and end times, send time, version
 * timestamp and update time) and converts it to a ConnectWiseSyncReportDocument for storage,
 * stamping that document with the owning tenant's id.
 */
using Oblatix.CyveTor.Shared;
using CyveTor.Server.Plugins.ConnectWisePSA.SynReports.Database;

namespace CyveTor.Server.Plugins.ConnectWisePSA.SynReports;
public record ConnectWiseSyncReport(
    int Id,
    ConnectWiseSyncReportItem[] SyncReportItems,
    DateTime? SentUtcTime,
    DateTime SyncStartUtcTime,
    DateTime SyncEndUtcTime,
    RandomSequence Timestamp,
    DateTime UpdatedUtcTime
)
{
    /// <summary>
    /// Id 0 and a null Timestamp mark the report as unsaved, so its DTO carries no timestamp and
    /// SaveAsync creates it rather than updating.
    /// </summary>
    public static ConnectWiseSyncReport CreateNew(ConnectWiseSyncReportItem[] items, DateTime syncStartUtcTime, DateTime syncEndUtcTime)
        => new(
            0,
            items,
            null,
            syncStartUtcTime,
            syncEndUtcTime,
            null!,
            Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow()
        );

    /// <summary>
    /// Timestamp is null on reports from CreateNew, so the null-conditional keeps that DTO's
    /// timestamp null.
    /// </summary>
    public ConnectWiseSyncReportDocument CreateDto(int? ownerId)
        => new(
            id: Id,
            ownerId: ownerId,
            updates: SyncReportItems.Select(ConnectWiseSyncReportItemDocument.ToDocument).ToArray(),
            sentUtcTime: SentUtcTime,
            syncStartUtcTime: SyncStartUtcTime,
            syncEndUtcTime: SyncEndUtcTime,
            timestamp: Timestamp?.Format(),
            updatedUtcTime: UpdatedUtcTime
        );
}
