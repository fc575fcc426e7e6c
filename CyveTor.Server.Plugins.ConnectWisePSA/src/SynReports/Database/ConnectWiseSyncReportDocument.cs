/*
 * Storage shape for a whole sync report: scalar fields plus an array of item documents, turned
 * back into a domain ConnectWiseSyncReport by CreateFromDocument. Each item converts itself
 * through its own FromDocument, and the stored string timestamp is parsed into a RandomSequence at
 * that point. OwnerId stays on the document only and is not passed to the report.
 */
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.ConnectWisePSA.SynReports.Database;

public class ConnectWiseSyncReportDocument
{
    public ConnectWiseSyncReportDocument(
        int                            id,
        int?                           ownerId,
        ConnectWiseSyncReportItemDocument[] updates,
        DateTime?                      sentUtcTime,
        DateTime                       syncStartUtcTime,
        DateTime                       syncEndUtcTime,
        string                         timestamp,
        DateTime                       updatedUtcTime)
    {
        Id               = id;
        OwnerId          = ownerId;
        Updates          = updates;
        SentUtcTime      = sentUtcTime;
        SyncStartUtcTime = syncStartUtcTime;
        SyncEndUtcTime   = syncEndUtcTime;
        Timestamp        = timestamp;
        UpdatedUtcTime   = updatedUtcTime;
    }

    public int Id { get; set; }

    public int? OwnerId { get; set; }

    public ConnectWiseSyncReportItemDocument[] Updates { get; set; }

    public DateTime? SentUtcTime { get; set; }

    public DateTime SyncStartUtcTime { get; set; }

    public DateTime SyncEndUtcTime { get; set; }

    public string Timestamp { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    /// <summary>
    /// Updates must not be null, since LINQ Select throws ArgumentNullException on a null source;
    /// an empty array yields a report with no items.
    /// </summary>
    public ConnectWiseSyncReport CreateFromDocument() => new(
        Id,
        Updates
           .Select(x => x.FromDocument())
           .ToArray(),
        SentUtcTime,
        SyncStartUtcTime,
        SyncEndUtcTime,
        RandomSequence.Parse(Timestamp),
        UpdatedUtcTime);
}
