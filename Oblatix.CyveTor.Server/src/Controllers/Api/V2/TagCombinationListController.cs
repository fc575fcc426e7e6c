/*
 * Exposes the tag combination list on its v2 route, delegating both reading and writing to a
 * helper that produces the HTTP result.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;

[Authorize]
[Route("api/tagCombinationList")]
public class TagCombinationListController : Controller
{
    private readonly TagCombinationListControllerHelper _combinationListControllerHelper;
    private readonly IUris _uris;

    public TagCombinationListController(TagCombinationListControllerHelper combinationListControllerHelper, IUris uris)
    {
        _combinationListControllerHelper = combinationListControllerHelper;
        _uris = uris;
    }

    [HttpGet, ApiVersion(2)]
    public async Task<IActionResult> Get(bool? getAll, CancellationToken cancellationToken)
    {
        // getAll is passed through unchanged, null included, and the helper also receives the
        // current HttpContext.
        var result = await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);
        return result;
    }

    [HttpPost, ApiVersion(2)]
    public async Task<IActionResult> Post([FromBody] TagCombinationListResource tagCombinationList)
    {
        // The v2 body is converted to the v3 resource form with the URI set before storing, so the
        // helper handles only v3 data.
        var result = await _combinationListControllerHelper.SetTagCombinationListAsync(V3TagCombinationListResource.CreateV3TagCombinationListResource(tagCombinationList, _uris));
        return result;
    }
}
