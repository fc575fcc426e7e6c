/*
 * Passes a stopwatch state and a system environment to the client state container under the
 * current user's id.
 */
using Oblatix.CyveTor.Server.ClientStates;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ClientStateControllerHelper(ClientStateContainer clientStateContainer, IUserAccessor userAccessor)
{
    public void SetClientStateContainer(StopwatchStateResource stopwatchStateResource, SystemEnvironment environment)
    {
        clientStateContainer.Set(userAccessor.User.UserId, environment, stopwatchStateResource);
    }
}
