using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs
{
    /// <summary>
    /// SQL scripts loaded once from embedded resources when the class is first used; a resource
    /// name that does not match an embedded file fails that load.
    /// </summary>
    public static class ChangeLogDbScripts
    {
        public static readonly string CreateChangeLogChangeTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogChangeTable.sql");
        public static readonly string CreateChangeLogContentTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogContentTable.sql");
        public static readonly string CreateEntityChangeByEntityIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityIdIndexTable.sql");
        public static readonly string CreateSnapshotEntitySequenceByEntityIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateSnapshotEntitySequenceByEntityIdIndexTable.sql");
        public static readonly string CreateSnapshotFirstDependentEntityByEntityIdFirstDependentEntitiesTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateSnapshotFirstDependentEntityByEntityIdFirstDependentEntitiesTable.sql");
        public static readonly string CreateEntityChangeByEntityTypeAndIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityTypeAndIdIndexTable.sql");
        public static readonly string CreateEntityKeyIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityKeyIndexTable.sql");
        public static readonly string CreateEntityReferenceCountIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityReferenceCountIndexTable.sql");
        public static readonly string CreateEntitySourceMapTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntitySourceMapTable.sql");
    }
}
