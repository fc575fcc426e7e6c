using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Timelines.ChangeLogs.Indexes.RealTime;

/// <summary>
/// This provider is used to provide the list of real-time indexes for the server based on the available snapshot indexes.
/// </summary> 
public class ServerRealTimeChangeLogIndexProvider : IRealTimeChangeLogIndexProvider
{
    private readonly SnapshotIndexes _snapshotIndexes;
    private IReadOnlyList<RealTimeIndex>? _realTimeIndexes;

    public ServerRealTimeChangeLogIndexProvider(SnapshotIndexes snapshotIndexes)
    {
        _snapshotIndexes = snapshotIndexes;
    }

    public IReadOnlyList<RealTimeIndex> GetRealTimeIndexes()
    {
        // The list is computed on the first call and cached. Snapshot indexes added later are not
        // picked up. Concurrent first calls may each build the list, but the results are equal.
        return _realTimeIndexes ??= ChangeLogIndexes.GetAllValid(ChangeLogType.Server)
            .Where(_snapshotIndexes.Names.Contains)
            .Select(Selector)
            .ToArray();

        // Every server index is reported with true, whatever that flag means.
        RealTimeIndex Selector(string indexName)
        {
            return new RealTimeIndex(indexName, true, ChangeLogType.Server);
        }
    }
}
