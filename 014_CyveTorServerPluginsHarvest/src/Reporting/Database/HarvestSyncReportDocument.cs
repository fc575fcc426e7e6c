using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.Harvests.Reporting.Database;

namespace CyveTor.Server.Plugins.Harvest.Reporting.Database;

/// <summary>
/// Stored form of one sync result: a user, tag, project, task and day, with the durations before
/// and after and any error text.
/// </summary>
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
    /// <summary>
    /// Field order must match the constructor of HarvestSyncReportItem; a swapped pair of longs or
    /// durations would still compile.
    /// </summary>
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
/// Flat copies of the user types, so the stored shape is kept apart from the domain records.
/// </summary>
public record CyveTorUserDocument(int UserId, string Username)
{
    public static CyveTorUserDocument ToDocument(CyveTorUser user) => new(
        user.UserId,
        user.Username);
    public CyveTorUser FromDocument() => new(UserId, Username);
}

public record HarvestUserReportDocument(string Email, long UserId)
{
    public static HarvestUserReportDocument ToDocument(HarvestReportUser user) => new(
        user.Email,
        user.UserId);
    public HarvestReportUser FromDocument() => new(Email, UserId);
}
