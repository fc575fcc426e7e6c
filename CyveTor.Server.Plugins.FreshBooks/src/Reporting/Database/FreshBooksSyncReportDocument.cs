#nullable enable

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.FreshBooks.Reporting.Database;

public class FreshBooksSyncReportDocument(
    int id,
    int? ownerId,
    FreshBooksSyncReportItemDocument[] updates,
    DateTime? sentUtcTime,
    DateTime syncStartUtcTime,
    DateTime syncEndUtcTime,
    string? timestamp,
    DateTime updatedUtcTime)
{
    public int Id { get; set; } = id;

    /// <summary>
    /// The database layer fills OwnerId and Timestamp from store metadata after a load, not from
    /// the serialized body.
    /// </summary>
    public int? OwnerId { get; set; } = ownerId;

    public FreshBooksSyncReportItemDocument[] Updates { get; set; } = updates;

    public DateTime? SentUtcTime { get; set; } = sentUtcTime;

    public DateTime SyncStartUtcTime { get; set; } = syncStartUtcTime;

    public DateTime SyncEndUtcTime { get; set; } = syncEndUtcTime;

    public string? Timestamp { get; set; } = timestamp;

    public DateTime UpdatedUtcTime { get; set; } = updatedUtcTime;

    /// <summary>
    /// Drops OwnerId, which the domain report does not take, and parses Timestamp, which the
    /// database layer must have filled before this call.
    /// </summary>
    public FreshBooksSyncReport CreateFromDocument()
    {
        return new FreshBooksSyncReport(
            Id,
            Updates.Select(x => x.FromDocument()).ToArray(),
            SentUtcTime,
            SyncStartUtcTime,
            SyncEndUtcTime,
            RandomSequence.Parse(Timestamp!),
            UpdatedUtcTime);
    }
}

public record FreshBooksSyncReportItemDocument(
    FreshBooksUserReportDocument FreshBooksUser,
    CyveTorUserDocument CyveTorUser,
    string Tag,
    int ProjectId,
    int? ServiceId,
    DateOnly Date,
    TimeSpanSeconds? OldDuration,
    TimeSpanSeconds? NewDuration,
    string? Exception,
    DateTime SyncUtcTime)
{
    /// <summary>
    /// Copies every item field unchanged, except the two users, which are replaced by their reduced
    /// document forms.
    /// </summary>
    public static FreshBooksSyncReportItemDocument ToDocument(FreshBooksSyncReportItem item)
    {
        return new FreshBooksSyncReportItemDocument(
            FreshBooksUserReportDocument.ToDocument(item.FreshBooksUser),
            CyveTorUserDocument.ToDocument(item.CyveTorUser),
            item.Tag,
            item.ProjectId,
            item.ServiceId,
            item.Date,
            item.OldDuration,
            item.NewDuration,
            item.Exception,
            item.SyncUtcTime
        );
    }

    public FreshBooksSyncReportItem FromDocument()
    {
        return new FreshBooksSyncReportItem(
            FreshBooksUser.FromDocument(),
            CyveTorUser.FromDocument(),
            Tag,
            ProjectId,
            ServiceId,
            Date,
            OldDuration,
            NewDuration,
            Exception,
            SyncUtcTime
        );
    }
}

/// <summary>
/// Only id and name of the CyveTor user are kept, so the report still shows who was synced.
/// </summary>
public record CyveTorUserDocument(int UserId, string Username)
{
    public static CyveTorUserDocument ToDocument(CyveTorUser user)
    {
        return new CyveTorUserDocument(user.UserId, user.Username);
    }

    public CyveTorUser FromDocument()
    {
        return new CyveTorUser(UserId, Username);
    }
}

public record FreshBooksUserReportDocument(string Email, int UserId)
{
    public static FreshBooksUserReportDocument ToDocument(FreshBooksReportUser user)
    {
        return new FreshBooksUserReportDocument(user.Email, user.UserId);
    }

    public FreshBooksReportUser FromDocument()
    {
        return new FreshBooksReportUser(Email, UserId);
    }
}
