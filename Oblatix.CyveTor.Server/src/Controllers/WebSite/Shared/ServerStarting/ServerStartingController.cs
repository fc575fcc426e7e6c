/*
 * Returns the current startup state of server services from a GET endpoint, wrapped in a response
 * record. The controller carries no Authorize attribute.
 */
using Oblatix.CyveTor.Server.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.ServerStarting;

[Route("serverStarting")]
public class ServerStartingController : Controller
{
    private readonly StartupServicesStateAccessor _startupServicesStateAccessor;

    public ServerStartingController(StartupServicesStateAccessor startupServicesStateAccessor)
    {
        _startupServicesStateAccessor = startupServicesStateAccessor;
    }

    [Route("getState")]
    [HttpGet]
    public ServerStartingStateModel GetState()
    {
        return new ServerStartingStateModel(_startupServicesStateAccessor.State);
    }
}
