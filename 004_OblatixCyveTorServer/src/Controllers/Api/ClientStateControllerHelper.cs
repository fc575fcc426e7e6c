/*
 * Records the stopwatch state and system environment a client reports in the shared
 * ClientStateContainer, keyed by the current user's id from IUserAccessor. SetClientStateContainer
 * therefore needs a user to be present on the accessor when it is called.
 */
using Oblatix.CyveTor.Server.ClientStates;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public class ClientStateControllerHelper
    {
        private readonly ClientStateContainer _clientStateContainer;
        private readonly IUserAccessor _userAccessor;

        public ClientStateControllerHelper(ClientStateContainer clientStateContainer, IUserAccessor userAccessor)
        {
            _clientStateContainer = clientStateContainer;
            _userAccessor = userAccessor;
        }

        public void SetClientStateContainer(StopwatchStateResource stopwatchStateResource, SystemEnvironment environment)
        {
            _clientStateContainer.Set(_userAccessor.User.UserId, environment, stopwatchStateResource);
        }
    }
}
