/*
 * Accepts a client's state on PUT and passes its stopwatch state and converted client environment
 * to a helper.
 */
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;

[Authorize]
[Route("api/clientState")]
public class ClientStateController : Controller
{
    private readonly ClientStateControllerHelper _clientStateControllerHelper;

    public ClientStateController(ClientStateControllerHelper clientStateControllerHelper)
    {
        _clientStateControllerHelper = clientStateControllerHelper;
    }

    [HttpPut, ApiVersion(2)]
    public void Put([FromBody] ClientStateResource clientState)
    {
        // A missing body, such as one that failed to bind, ends with an empty success response
        // instead of an error.
        if (clientState == null)
        {
            return;
        }
        _clientStateControllerHelper.SetClientStateContainer(clientState.StopwatchState, SystemEnvironment.CreateFromLegacy(clientState.ClientEnvironment));
    }
}
