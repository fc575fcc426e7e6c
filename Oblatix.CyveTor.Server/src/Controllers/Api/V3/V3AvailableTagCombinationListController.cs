/*
 * Returns the tag combinations from the tag source service as a version 3 resource, optionally
 * refreshing the service first. It stamps the response with an ETag derived from a hash of the
 * combinations' JSON, so a client that already holds the same list gets 304 Not Modified.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3
{
  [Authorize]
  [Route("api/availabletagcombinationlist")]
  public class V3AvailableTagCombinationListController : Controller
  {
    private readonly TagSourceService _tagSourceService;
    private readonly IUris _uris;

    public V3AvailableTagCombinationListController(TagSourceService tagSourceService, IUris uris)
    {
      _tagSourceService = tagSourceService;
      _uris = uris;
    }

    [HttpGet]
    [ApiVersion(3)]
    public async Task<ActionResult<V3AvailableTagCombinationListResource>> Get(bool refresh, CancellationToken cancellationToken)
    {
      // The refresh runs before the read so that both the hash and the body reflect the updated
      // sources.
      if (refresh)
        await _tagSourceService.UpdateAsync(cancellationToken);

      var combinations = await _tagSourceService.GetTagCombinationsAsync(cancellationToken).ToArrayAsync(cancellationToken);
      var hash = $"\"{combinations.ToJson().GetHashAsBase64String()}\"";

      // The ETag is appended before the check, so a 304 reply carries it too. Only an
      // If-None-Match value exactly equal to this quoted hash counts as a match.
      HttpContext.Response.Headers.Append(HeaderNames.ETag, hash);
      if (HttpContext.Request.Headers[HeaderNames.IfNoneMatch] == hash)
        return new StatusCodeResult(StatusCodes.Status304NotModified);

      return V3AvailableTagCombinationListResource.Create(combinations, _uris);
    }
  }
}
