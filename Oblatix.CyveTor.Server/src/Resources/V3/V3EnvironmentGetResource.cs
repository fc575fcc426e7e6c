/*
 * Converts a `TimelineEnvironment` and its owner into a response object. It copies the display
 * name and times, flattens the environment entries into strings, nests the owner as a
 * `V3UserResource`, and adds one self link keyed by the environment id.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3EnvironmentGetResource
{
    public string? DeviceDisplayName { get; set; }
    public DateTimeOffset UpdatedUtcTime { get; set; }
    public string? TimeStamp { get; set; }
    public Dictionary<string, string>? Environment { get; set; }
    public V3UserResource? Owner { get; set; }
    public V3Link[]? Links { get; set; }

    public static V3EnvironmentGetResource Create(IUris uris, TimelineEnvironment t,
        ServerUser owner)
    {
        var x = new V3EnvironmentGetResource();
        x.DeviceDisplayName = t.DeviceDisplayName;
        x.UpdatedUtcTime = (DateTimeOffset)t.UpdatedUtcTime;
        // Requires `t.Timestamp` to be set. The `!` only silences the nullability warning, so a
        // null would still throw.
        x.TimeStamp = t.Timestamp!.ToString();
        // Each entry value is turned into text with `ToString`, so the dictionary holds strings
        // whatever the original value types were.
        x.Environment = t.Environment.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString()!);
        x.Owner = V3UserResource.Create(owner);
        x.Links = new[]
        {
            V3Link.Create("self", uris.Environment(t.Environment.EnvironmentId)),
        };
        return x;
    }
}
