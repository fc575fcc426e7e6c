/*
 * Translates between legacy timeline type strings and change-log schemas in both directions. Known
 * types map to fixed schemas. Any other type name becomes a schema inherited from a generic base
 * schema. The reverse lookups are keyed by schema type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyTimelineTypeSchemaMap
{
	private static readonly Dictionary<string, ChangeLogSchema> _schemaByTimelineType = new Dictionary<string, ChangeLogSchema>
	{
		{ "CyveTor/Applications", ChangeLogSchemas.Application },
		{ "CyveTor/ComputerUsage", ChangeLogSchemas.ComputerUsage },
		{ "CyveTor/Documents", ChangeLogSchemas.Document },
		{ "CyveTor/Tags", ChangeLogSchemas.Tag },
	};

	/// <summary>
	/// Built from the forward map, so it must be declared after it, because static initializers run
	/// in textual order. ToDictionary throws if two schemas share a type name.
	/// </summary>
	private static readonly Dictionary<string, string> _timelineTypeBySchemaName =
		_schemaByTimelineType.ToDictionary(static kv => kv.Value.Type.Name, static kv => kv.Key);

	private static readonly Dictionary<string, ChangeLogSchema> _baseSchemaByGenericTimelineType = new Dictionary<string, ChangeLogSchema>
	{
		{ "CyveTor/Generic/Group", ChangeLogSchemas.Group },
		{ "CyveTor/Generic/GroupList", ChangeLogSchemas.GroupList },
	};

	private static readonly Dictionary<string, string> _genericTimelineTypeByBaseSchemaName =
		_baseSchemaByGenericTimelineType.ToDictionary(static kv => kv.Value.Type.Name, static kv => kv.Key);

	public static ChangeLogSchema GetSchema(string typeName, string genericTypeName)
	{
		// A null or empty type name yields null.
		if (typeName is not { Length: > 0 }) return null;

		// A known type is returned only when no generic type is given or it matches the schema's
		// base type name; otherwise the result is null.
		if (_schemaByTimelineType.GetValueOrDefault(typeName) is { } schema)
			return genericTypeName is null || genericTypeName == schema.Type.BaseType.Name ? schema : null;

		// An unknown type inherits from Group when no generic type is given. An unknown generic
		// type gives a null base, so the result is null.
		var baseSchema = genericTypeName is null ? ChangeLogSchemas.Group : _baseSchemaByGenericTimelineType.GetValueOrDefault(genericTypeName);
		return baseSchema?.CreateInherited(typeName, new Version(1, 0, 0, 0));
	}

	public static Tuple<string, string> GetTimelineTypeAndGenericType(string schemaName, string baseSchemaName)
	{
		if (schemaName is null) throw new ArgumentNullException(nameof(schemaName));
		if (baseSchemaName is null) throw new ArgumentNullException(nameof(baseSchemaName));

		// An unrecognised base schema name throws ArgumentException.
		if (_genericTimelineTypeByBaseSchemaName.GetValueOrDefault(baseSchemaName) is not { } genericTimelineTypeName)
		{
			throw new ArgumentException("Invalid base schema name ('" + baseSchemaName + "').");
		}

		// Schema names without a mapping pass through unchanged as the timeline type name.
		var timelineTypeName = _timelineTypeBySchemaName.GetValueOrDefault(schemaName) ?? schemaName;

		return Tuple.Create(timelineTypeName, genericTimelineTypeName);
	}
}
