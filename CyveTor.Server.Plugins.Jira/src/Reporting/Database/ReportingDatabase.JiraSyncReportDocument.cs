/*
 * Mutable storage shape of a sync report, with the owner and timestamp held next to the serialized
 * fields so the database layer can fill them from metadata. CreateFromDocument turns it back into
 * a JiraSyncReport, converting each stored item.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

public class JiraSyncReportDocument
{
    public int Id { get; set; }
    /// <summary>
    /// Null means the document has no owner; SaveAsync stores the tenant's user id here.
    /// </summary>
    public int? OwnerId { get; set; }
    public JiraSyncReportItemDocument[] Updates { get; set; }
    public DateTime? SentUtcTime { get; set; }
    public DateTime SyncStartUtcTime { get; set; }
    public DateTime SyncEndUtcTime { get; set; }
    /// <summary>
    /// String form of the RandomSequence stamp; it is null on a DTO built from an unsaved report
    /// and is set from metadata when a document is loaded.
    /// </summary>
    public string? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }

    public JiraSyncReportDocument(
        int id,
        int? ownerId,
        JiraSyncReportItemDocument[] updates,
        DateTime? sentUtcTime,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime,
        string? timestamp,
        DateTime updatedUtcTime)
    {
        Id = id;
        OwnerId = ownerId;
        Updates = updates;
        SentUtcTime = sentUtcTime;
        SyncStartUtcTime = syncStartUtcTime;
        SyncEndUtcTime = syncEndUtcTime;
        Timestamp = timestamp;
        UpdatedUtcTime = updatedUtcTime;
    }

    /// <summary>
    /// Parses Timestamp with the null-forgiving operator, so it expects a document loaded from the
    /// database with its metadata timestamp set.
    /// </summary>
    public JiraSyncReport CreateFromDocument()
    {
        return new JiraSyncReport(
            Id: Id,
            SyncReportItems: Updates
                .Select(x => x.FromDocument())
                .ToArray(),
            SentUtcTime: SentUtcTime,
            SyncStartUtcTime: SyncStartUtcTime,
            SyncEndUtcTime: SyncEndUtcTime,
            Timestamp: RandomSequence.Parse(Timestamp!),
            UpdatedUtcTime: UpdatedUtcTime);
    }
}
