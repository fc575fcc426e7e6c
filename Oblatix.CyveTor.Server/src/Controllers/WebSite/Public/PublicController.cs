/*
 * Tells the web UI which authentication type is configured, reading it once when the controller is
 * constructed and returning it as plain text.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public;

[Route("ui-api/public")]
public class PublicController : Controller
{
    private readonly string _authenticationType;

    public PublicController(GlobalAppSettings globalAppSettings)
    {
        _authenticationType = globalAppSettings.GetSnapshot().AuthenticationType();
    }

    [HttpGet]
    [Route("authenticationType")]
    public IActionResult AuthenticationType()
    {
        return Content(_authenticationType);
    }
}
