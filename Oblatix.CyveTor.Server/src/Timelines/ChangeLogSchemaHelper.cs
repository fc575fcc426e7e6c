/*
 * Resolves a change-log schema from a name and optional versions. A non-base schema that matches
 * the name and version is returned as is; otherwise a schema is inherited from a base chosen by
 * baseName and baseVersion, or from Group when baseName is null. Missing versions default to
 * 1.0.0.0.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Timelines;

public static class ChangeLogSchemaHelper
{
	private static readonly ChangeLogSchema[] AllBase =
	[
		ChangeLogSchemas.Group,
		ChangeLogSchemas.GroupList,
	];

	private static readonly ChangeLogSchema[] AllNonBase =
	[
		ChangeLogSchemas.Application,
		ChangeLogSchemas.Document,
		ChangeLogSchemas.ComputerUsage,
		ChangeLogSchemas.Tag
	];

	private static readonly Version DefaultSchemaVersion = new (1, 0, 0, 0);

	private static readonly ChangeLogSchema DefaultBaseSchema = ChangeLogSchemas.Group;

	public static ChangeLogSchema? Get(
		string? name,
		Version? version,
		string? baseName,
		Version? baseVersion)
	{
		if (name == null)
			return null;

		var schema = AllNonBase.FirstOrDefault(st => st.Type.Name == name && st.Type.Version == (version ?? DefaultSchemaVersion));
		if (schema == null)
		{
			// If baseName is given but no base schema matches it, baseSchema stays null and Get
			// returns null instead of falling back to Group.
			var baseSchema = baseName == null
				? DefaultBaseSchema
				: AllBase.FirstOrDefault(st => st.Type.Name == baseName && st.Type.Version == (baseVersion ?? DefaultSchemaVersion));
			if (baseSchema != null)
			{
				schema = baseSchema.CreateInherited(name, version ?? DefaultSchemaVersion);
			}
		}

		return schema;
	}
}
