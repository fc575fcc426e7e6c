/*
 * Exposes the tag combination list at one route for authenticated V3 callers. GET reads the list,
 * with the nullable getAll flag passed on, and POST stores the posted list. Both actions return
 * the helper's IActionResult unchanged, so the helper decides status codes and bodies.
 */
using Oblatix.CyveTor.Server.Controllers.Shared;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/tagCombinationList")]
[Authorize]
public class V3TagCombinationListController : Controller
{
    private readonly TagCombinationListControllerHelper _combinationListControllerHelper;

    public V3TagCombinationListController(TagCombinationListControllerHelper combinationListControllerHelper)
    {
        _combinationListControllerHelper = combinationListControllerHelper;
    }

    [HttpGet]
    [ApiVersion(3)]
    public async Task<IActionResult> Get(bool? getAll, CancellationToken cancellationToken)
    {
        var response = await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);
        return response;
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post([FromBody] V3TagCombinationListResource tagCombinationList)
    {
        // No cancellation token is passed for the save.
        var response = await _combinationListControllerHelper.SetTagCombinationListAsync(tagCombinationList);
        return response;
    }
}
