/*
 * Holds a client's stopwatch state as its only member.
 */
namespace Oblatix.CyveTor.Server.Resources.V3
{
    public class V3ClientStateResource
    {
        public StopwatchStateResource StopwatchState { get; set; }
    }
}
