/*
 * Records one ConnectWise change's outcome: the change, any caught failure and a timestamp.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;

public record ConnectWiseUpdateReport(ConnectWiseUpdate Update, Exception? Exception, DateTime SyncUtcTime);
