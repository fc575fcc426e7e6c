/*
 * Pairs free-form client environment properties with an optional stopwatch state.
 */
using System.Dynamic;

namespace Oblatix.CyveTor.Server.Resources;

public class ClientStateResource
{
    public ExpandoObject? ClientEnvironment { get; set; }
    public StopwatchStateResource? StopwatchState { get; set; }
}
