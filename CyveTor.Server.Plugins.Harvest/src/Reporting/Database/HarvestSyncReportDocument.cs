/*
 * Defines how a sync report and its items are stored, and the methods that copy fields between
 * these records and the HarvestSyncReport, HarvestSyncReportItem, CyveTorUser and
 * HarvestReportUser values. Nested users are converted through their own document records, so one
 * call maps a whole report with all its items and users.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Harvest.Reporting.Database;

/// <summary>
/// Storage form of a sync report. Id, OwnerId and Timestamp are not serialized; they are filled from
/// the document's metadata on load.
/// </summary>
public class HarvestSyncReportDocument(
    int id,
    int? ownerId,
    HarvestSyncReportItemDocument[] updates,
    DateTime? sentUtcTime,
    DateTime syncStartUtcTime,
    DateTime syncEndUtcTime,
    string? timestamp,
    DateTime updatedUtcTime)
{
    public int Id { get; set; } = id;

    public int? OwnerId { get; set; } = ownerId;

    public HarvestSyncReportItemDocument[] Updates { get; set; } = updates;

    public DateTime? SentUtcTime { get; set; } = sentUtcTime;

    public DateTime SyncStartUtcTime { get; set; } = syncStartUtcTime;

    public DateTime SyncEndUtcTime { get; set; } = syncEndUtcTime;

    public string? Timestamp { get; set; } = timestamp;

    public DateTime UpdatedUtcTime { get; set; } = updatedUtcTime;

    /// <summary>
    /// Timestamp is assumed to be non-null here, which holds once the metadata has been applied on
    /// load. The string is parsed back into a RandomSequence for the report.
    /// </summary>
    public HarvestSyncReport CreateFromDocument() => new(
        Id,
        Updates.Select(x => x.FromDocument()).ToArray(),
        SentUtcTime,
        SyncStartUtcTime,
        SyncEndUtcTime,
        RandomSequence.Parse(Timestamp!),
        UpdatedUtcTime);
}

public record HarvestSyncReportItemDocument(
    HarvestUserReportDocument HarvestUser,
    CyveTorUserDocument CyveTorUser,
    string Tag,
    long ProjectId,
    long TaskId,
    DateOnly Date,
    TimeSpanSeconds? OldDuration,
    TimeSpanSeconds? NewDuration,
    string? Exception,
    DateTime SyncUtcTime)
{
    public static HarvestSyncReportItemDocument ToDocument(HarvestSyncReportItem item) => new(
        HarvestUserReportDocument.ToDocument(item.HarvestUser),
        CyveTorUserDocument.ToDocument(item.CyveTorUser),
        item.Tag,
        item.ProjectId,
        item.TaskId,
        item.Date,
        item.OldDuration,
        item.NewDuration,
        item.Exception,
        item.SyncUtcTime);

    public HarvestSyncReportItem FromDocument() => new(
        HarvestUser.FromDocument(),
        CyveTorUser.FromDocument(),
        Tag,
        ProjectId,
        TaskId,
        Date,
        OldDuration,
        NewDuration,
        Exception,
        SyncUtcTime);
}

/// <summary>
/// Only the CyveTor user's id and name are stored, and FromDocument rebuilds the user from those
/// two values.
/// </summary>
public record CyveTorUserDocument(int UserId, string Username)
{
    public static CyveTorUserDocument ToDocument(CyveTorUser user) => new(
        user.UserId,
        user.Username);
    public CyveTorUser FromDocument() => new(UserId, Username);
}

/// <summary>
/// The Harvest user is stored by email and numeric id, the two values FromDocument needs to rebuild
/// a HarvestReportUser.
/// </summary>
public record HarvestUserReportDocument(string Email, long UserId)
{
    public static HarvestUserReportDocument ToDocument(HarvestReportUser user) => new(
        user.Email,
        user.UserId);
    public HarvestReportUser FromDocument() => new(Email, UserId);
}
