/*
 * Request wrapping a timestamp and a batch of timeline property posts.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TimelinePropertiesPostRequestResource
{
    public string? Timestamp { get; set; }
    public V3TimelinePropertiesPostResource[]? Properties { get; set; }
}
