/*
 * Supplies the server change log's real-time indexes: each valid server change-log index whose
 * name is among the snapshot index names, wrapped as a RealTimeIndex with its flag set to true.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Timelines.ChangeLogs.Indexes.RealTime;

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
        // Built on the first call and cached in the field, so later changes to the snapshot names
        // do not affect the returned list.
        return _realTimeIndexes ??= ChangeLogIndexes.GetAllValid(ChangeLogType.Server)
            .Where(indexName => _snapshotIndexes.Names.Contains(indexName))
            .Select(indexName => new RealTimeIndex(indexName, true, ChangeLogType.Server))
            .ToArray();
    }
}
