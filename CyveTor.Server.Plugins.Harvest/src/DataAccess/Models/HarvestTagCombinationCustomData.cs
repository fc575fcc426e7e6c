namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// Custom data for a Harvest tag combination.
/// </summary>
public record HarvestTagCombinationCustomData(
    long ProjectId,
    long TaskId,
    long[] UserIds
);
