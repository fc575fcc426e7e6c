/*
 * Builds one `V3EnvironmentGetResource` per timeline environment, keeping the input order.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3EnvironmentsResource
{
    public V3EnvironmentGetResource[]? Environments { get; set; }

    public static V3EnvironmentsResource Create(
        IUris uris,
        TimelineEnvironment[] timelineEnvironments,
        Func<int?, ServerUser> getUser)
    {
        return new()
        {
            Environments = timelineEnvironments
                .Select(te => V3EnvironmentGetResource.Create(uris, te, getUser(te.OwnerId)))
                .ToArray()
        };
    }
}
