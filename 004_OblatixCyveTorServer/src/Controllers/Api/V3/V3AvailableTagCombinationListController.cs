/*
 * Serves the tag combinations that the tag sources offer and can refresh the sources first. It
 * supports conditional GETs by hashing the serialized list into an ETag, which is added to the
 * response and compared with the client's If-None-Match header.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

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

		[HttpGet(), ApiVersion(3)]
		public async Task<ActionResult<V3AvailableTagCombinationListResource>> Get(bool refresh, CancellationToken cancellationToken)
		{
			if (refresh)
				await _tagSourceService.UpdateAsync(cancellationToken);

			var tagCombinations = await _tagSourceService.GetTagCombinationsAsync(cancellationToken).ToArrayAsync(cancellationToken);
			// The tag is the base64 hash of the list's JSON wrapped in double quotes, so an
			// unchanged list gives the same tag across requests and the client can send it back.
			var etag = "\"" + HashHelper.GetHashAsBase64String(tagCombinations.ToJson()) + "\"";
			HttpContext.Response.Headers.Append(HeaderNames.ETag, etag);
			// The header must equal this single quoted tag exactly, and only then does the request
			// get 304. The ETag header has already been appended at that point.
			if (HttpContext.Request.Headers[HeaderNames.IfNoneMatch] == etag)
			{
				return new StatusCodeResult(304);
			}
			
			return V3AvailableTagCombinationListResource.Create(tagCombinations, _uris);
		}
	}
}
