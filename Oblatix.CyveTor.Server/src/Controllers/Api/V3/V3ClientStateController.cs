/*
 * Accepts a posted client state and passes its stopwatch state, together with the client
 * environment taken from the request context, to the client state helper; nothing is returned.
 */
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3
{
  [Route("api/clientState")]
  [Authorize]
  public class V3ClientStateController : Controller
  {
    private readonly ClientStateControllerHelper _clientStateControllerHelper;

    public V3ClientStateController(ClientStateControllerHelper clientStateControllerHelper)
    {
      _clientStateControllerHelper = clientStateControllerHelper;
    }

    [HttpPost]
    [ApiVersion(3)]
    public void Post([FromBody] V3ClientStateResource clientState)
    {
      // Only the StopwatchState property of the posted body is used.
      _clientStateControllerHelper.SetClientStateContainer(clientState.StopwatchState, HttpContext.GetClientEnvironment());
    }
  }
}
