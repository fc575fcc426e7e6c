using System;
using System.Linq;
using Oblatix.CyveTor.Shared;
using CyveTor.Server.Plugins.FreshBooks.Reporting.Database;

namespace CyveTor.Server.Plugins.FreshBooks.Reporting;

public record FreshBooksSyncReport(int Id,
    FreshBooksSyncReportItem[] SyncReportItems,
    DateTime? SentUtcTime,
    DateTime SyncStartUtcTime,
    DateTime SyncEndUtcTime,
    RandomSequence Timestamp,
    DateTime UpdatedUtcTime)
{
    /// <summary>
    /// New reports start with Id 0, no send time and no Timestamp, stamped with the shared clock's
    /// current UTC time.
    /// </summary>
    public static FreshBooksSyncReport CreateNew(
        FreshBooksSyncReportItem[] items,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime
    ) => new(
        Id: 0,
        SyncReportItems: items,
        SentUtcTime: null,
        SyncStartUtcTime: syncStartUtcTime,
        SyncEndUtcTime: syncEndUtcTime,
        Timestamp: null,
        UpdatedUtcTime: Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow()
    );

    /// <summary>
    /// A null Timestamp stays null in the document, because Format is skipped.
    /// </summary>
    public FreshBooksSyncReportDocument CreateDto(
        int? ownerId
    ) => new(
        Id,
        ownerId,
        SyncReportItems.Select(
            FreshBooksSyncReportItemDocument.ToDocument
        ).ToArray(),
        SentUtcTime,
        SyncStartUtcTime,
        SyncEndUtcTime,
        Timestamp?.Format(),
        UpdatedUtcTime
    );
}
