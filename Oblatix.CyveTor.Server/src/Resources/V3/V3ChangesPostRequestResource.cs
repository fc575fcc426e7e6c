/*
 * Request body for posting changes: the schema, the expected last change id and environment id,
 * and the changes in V3 wire form.
 */
namespace Oblatix.CyveTor.Server.Resources.V3
{
    public class V3ChangesPostRequestResource
    {
        public V3TimelineSchemaResource Schema { get; set; }

        public string ExpectedLastChangeId { get; set; }

        public string ExpectedEnvironmentId { get; set; }
        
        public V3ChangeResource[] Changes { get; set; }
    }
}
