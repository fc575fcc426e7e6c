using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.DocumentDb;

/// <summary>
/// Embedded SQL for the versions that ship as plain scripts; the other versions are code updaters.
/// </summary>
public static class DocumentDbScripts
{
	public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_0_0.sql");

	public static readonly string V1_0_2_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_2_0.sql");

	public static readonly string V1_0_4_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_4_0.sql");
}
