/*
 * Loads the SQL scripts that create the change-log tables and their index tables from string
 * resources, one script per static field. Callers share a single copy of each script, read when
 * the class is first used. The timeline provider fills a {TableName} placeholder in some of these
 * scripts before running them, and the index providers return their scripts unchanged.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs;

using Oblatix.CyveTor.Shared;

public static class ChangeLogDbScripts
{
	/// <summary>
	/// Every field here is initialized together when the class is first touched. If reading any
	/// resource throws, the error appears at that first use as a type initialization failure, and
	/// the class cannot be used afterwards.
	/// </summary>
	public static readonly string CreateChangeLogChangeTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogChangeTable.sql");

	public static readonly string CreateChangeLogContentTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogContentTable.sql");

	public static readonly string CreateEntityChangeByEntityIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityIdIndexTable.sql");

	public static readonly string CreateSnapshotEntitySequenceByEntityIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateSnapshotEntitySequenceByEntityIdIndexTable.sql");

	public static readonly string CreateSnapshotFirstDependentEntityByEntityIdFirstDependentEntitiesTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateSnapshotFirstDependentEntityByEntityIdFirstDependentEntitiesTable.sql");

	public static readonly string CreateSnapshotFirstDependentEntityByEntityIdDependentEntitiesChunkTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateSnapshotFirstDependentEntityByEntityIdDependentEntitiesChunkTable.sql");

	public static readonly string CreateEntityChangeByEntityTypeAndIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityTypeAndIdIndexTable.sql");

	public static readonly string CreateEntityKeyIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityKeyIndexTable.sql");

	public static readonly string CreateEntityReferenceCountIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityReferenceCountIndexTable.sql");

	public static readonly string CreateEntitySourceMapTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntitySourceMapTable.sql");
}
