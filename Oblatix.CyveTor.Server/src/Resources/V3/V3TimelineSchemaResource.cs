using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    /// <summary>
    /// Timeline schema resource.
    /// </summary>
    public class V3TimelineSchemaResource
    {
        /// <summary>
        /// Schema name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Schema version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Base schema.
        /// </summary>
        public V3TimelineSchemaResource? BaseSchema { get; set; }

        /// <summary>
        /// Returns timeline schema resource for specified schema.
        /// </summary>
        public static V3TimelineSchemaResource? Create(ChangeLogSchemaType schemaType)
        {
            // A null schema type ends the recursion through BaseType, so the chain stops at the
            // root schema.
            if (schemaType == null)
            {
                return null;
            }

            // Recurses into the base type, giving one nested resource per level of the schema
            // chain.
            return new V3TimelineSchemaResource
            {
                Name = schemaType.Name,
                Version = schemaType.Version.ToString(),
                BaseSchema = Create(schemaType.BaseType)
            };
        }

        /// <summary>
        /// Creates and returns a schema.
        /// </summary>
        public ChangeLogSchema CreateSchema()
        {
            // A null Version or base version is passed as null rather than parsed; a non-null text
            // that is not a valid version makes Version.Parse throw.
            return ChangeLogSchemaHelper.Get(Name, Version == null ? null : System.Version.Parse(Version), BaseSchema?.Name, BaseSchema?.Version == null ? null : System.Version.Parse(BaseSchema?.Version));
        }
    }
}
