using CyveTor.Server.Plugins.Harvest.DataAccess.Models;

namespace CyveTor.Server.Plugins.Harvest.Sync.Update;

/// <summary>
/// Result of the Harvest update operation.
/// </summary>
public record HarvestUpdateReport(
    HarvestUpdate Update,
    Exception? Exception,
    DateTime SyncUtcTime
);
