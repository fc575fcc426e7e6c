/*
 * One timeline filter; each of team, user and environment is optional.
 */
namespace Oblatix.CyveTor.Server.Timelines.Filtering
{
    public record TimelineFilter(int? TeamId, int? UserId, string? EnvironmentId);
}
