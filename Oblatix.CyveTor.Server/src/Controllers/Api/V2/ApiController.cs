/*
 * Answers an authorized GET on the API root with a home resource built from the injected URI set.
 */
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Links;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;

[Authorize]
[Route("api")]
public class ApiController : Controller
{
    private readonly IUris _uris;

    public ApiController(IUris uris)
    {
        _uris = uris;
    }

    [HttpGet, ApiVersion(2)]
    public object Get()
    {
        return HomeResource.Create(_uris);
    }
}
