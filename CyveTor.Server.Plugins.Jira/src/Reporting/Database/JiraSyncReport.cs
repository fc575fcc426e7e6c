/*
 * Holds one Jira sync run's report in domain form: its item list, the sync window, when it was
 * sent, a RandomSequence version stamp and the last update time. CreateNew builds an unsaved
 * report. CreateDto converts a report into the JiraSyncReportDocument that JiraSyncReportDatabase
 * stores, stamping the caller's owner id onto it.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

public record JiraSyncReport(
    int Id,
    EmailReports.JiraSyncReportItem[] SyncReportItems,
    DateTime? SentUtcTime,
    DateTime SyncStartUtcTime,
    DateTime SyncEndUtcTime,
    RandomSequence Timestamp,
    DateTime UpdatedUtcTime)
{
    public static JiraSyncReport CreateNew(
        EmailReports.JiraSyncReportItem[] items,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime)
    {
        // Id 0 and a null Timestamp mark the report as not yet stored, so SaveAsync finds no
        // stamped document for it and creates one instead of updating.
        return new JiraSyncReport(
            Id: 0,
            SyncReportItems: items,
            SentUtcTime: null,
            SyncStartUtcTime: syncStartUtcTime,
            SyncEndUtcTime: syncEndUtcTime,
            Timestamp: null!,
            UpdatedUtcTime: Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow());
    }

    public JiraSyncReportDocument CreateDto(int? ownerId)
    {
        // Timestamp is null for a report made by CreateNew, so it is formatted only when present;
        // the owner is not part of the record and comes from the caller.
        return new JiraSyncReportDocument(
            id: Id,
            ownerId: ownerId,
            updates: SyncReportItems
                .MustNotBeNull(nameof(SyncReportItems))
                .Select(JiraSyncReportItemDocument.ToDocument)
                .ToArray(),
            sentUtcTime: SentUtcTime,
            syncStartUtcTime: SyncStartUtcTime,
            syncEndUtcTime: SyncEndUtcTime,
            timestamp: Timestamp?.Format(),
            updatedUtcTime: UpdatedUtcTime);
    }
}
