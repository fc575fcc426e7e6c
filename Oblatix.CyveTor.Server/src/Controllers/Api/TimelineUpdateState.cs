/*
 * Returns the text "Updating" while an update is in progress, otherwise null.
 */
namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public static class TimelineUpdateState
    {
        public static string Get(bool isUpdating)
        {
            if (!isUpdating)
            {
                return null;
            }
            return "Updating";
        }
    }
}
