/*
 * Returns the label "Updating" when a timeline is updating, otherwise null.
 */
namespace Oblatix.CyveTor.Server.Controllers.Api;

public static class TimelineUpdateState
{
    public static string? Get(bool isUpdating) => isUpdating ? "Updating" : null;
}
