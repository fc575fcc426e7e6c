using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.ConnectWisePSA.SynReports.Database;

/// <summary>
/// Mirrors ConnectWiseSyncReportItem field for field, so a new field means changing both records
/// and both mappings.
/// </summary>
public record ConnectWiseSyncReportItemDocument(
    string                  ConnectWiseUsername,
    CyveTorUserDocument   CyveTorUser,
    string                  ChargeToType,
    long?                   TaskId,
    string                  Tag,
    DateOnly                Date,
    TimeSpanSeconds?        OldDuration,
    TimeSpanSeconds?        NewDuration,
    string                  Exception,
    DateTime                SyncUtcTime)
{
    public static ConnectWiseSyncReportItemDocument ToDocument(ConnectWiseSyncReportItem item) => new(
        item.ConnectWiseUsername,
        CyveTorUserDocument.ToDocument(item.CyveTorUser),
        item.ChargeToType,
        item.TaskId,
        item.Tag,
        item.Date,
        item.OldDuration,
        item.NewDuration,
        item.Exception,
        item.SyncUtcTime);

    /// <summary>
    /// Arguments are positional; swapping same-typed strings such as Tag and Exception would still
    /// compile.
    /// </summary>
    public ConnectWiseSyncReportItem FromDocument() => new(
        ConnectWiseUsername,
        CyveTorUser.FromDocument(),
        ChargeToType,
        TaskId,
        Tag,
        Date,
        OldDuration,
        NewDuration,
        Exception,
        SyncUtcTime);
}
