/*
 * Records the last state a client reported for one user and environment, with the UTC time of that
 * report, which ClientStateContainer uses to expire it. Properties are set only by the
 * constructor.
 */
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.ClientStates;

public class ClientState(int userId, SystemEnvironment environment, StopwatchStateResource stopwatchState, DateTime updatedUtcTime)
{
    public int UserId { get; private set; } = userId;
    public SystemEnvironment Environment { get; private set; } = environment;
    public StopwatchStateResource StopwatchState { get; private set; } = stopwatchState;
    public DateTime UpdatedUtcTime { get; private set; } = updatedUtcTime;
}
