/*
 * Reads and writes tag combination lists for API controllers, with TagCombinationListService doing
 * the storage. A read returns the caller's own combinations, or every combination when getAll is
 * set and allowed, and sends the service's first tuple item as a quoted ETag so that a matching
 * If-None-Match gets 304. A write gathers the default list and the per-user lists into one
 * dictionary and is refused unless the source type is Manual. It then saves and returns the
 * caller's view of the saved document.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Tags;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TagCombinationListControllerHelper
{
	private readonly TagCombinationListService _tagCombinationListService;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly Links.IUris _uris;
	private readonly IUserAccessor _userAccessor;

	public TagCombinationListControllerHelper(TagCombinationListService tagCombinationListService, IAuthorizationTokenAccessor authorizationTokenAccessor, Links.IUris uris, IUserAccessor userAccessor)
	{
		_tagCombinationListService = tagCombinationListService;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_uris = uris;
		_userAccessor = userAccessor;
	}

	public async Task<IActionResult> GetTagCombinationListAsync(bool? getAll, HttpContext httpContext, CancellationToken cancellationToken)
	{
		if (getAll == true)
		{
			// The right is checked before the fetch; a null or false getAll skips the check and
			// reads only the caller's lists.
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTagCombinationLists);
		}

		var result = getAll == true ? await _tagCombinationListService.GetAllTagCombinationsAsync(cancellationToken).ConfigureAwait(false) : await _tagCombinationListService.GetUserTagCombinationsAsync(_userAccessor.User.UserId, _userAccessor.User.Username, cancellationToken).ConfigureAwait(false);

		// Item1 of the service tuple is wrapped in quotes, so abc becomes "abc".
		var tagCombinationsEtag = CreateETag(result.Item1);

		var ifNoneMatch = httpContext.Request.Headers.IfNoneMatch;
		// The header is appended before the comparison, so both the 200 and the 304 responses
		// carry it.
		httpContext.Response.Headers.Append(HeaderNames.ETag, tagCombinationsEtag);

		// This is one exact string match: a header with several tags, or with a W/ prefix, does
		// not match and gets a full response.
		if (ifNoneMatch == tagCombinationsEtag)
		{
			return new StatusCodeResult(StatusCodes.Status304NotModified);
		}

		return new ObjectResult(V3TagCombinationListResource.Create(_uris, result.Item2));
	}

	public async Task<IActionResult> SetTagCombinationListAsync(V3TagCombinationListResource tagCombinationList)
	{
		var userTagCombinationLists = new System.Collections.Generic.Dictionary<string[], string[]>();

		if (tagCombinationList == null)
		{
			return new ObjectResult("Invalid tag combination list.") { StatusCode = StatusCodes.Status400BadRequest };
		}

		if (tagCombinationList.TagCombinations != null)
		{
			// The top-level combinations are stored under an empty user array, apart from the
			// per-user entries.
			userTagCombinationLists.Add([], tagCombinationList.TagCombinations);
		}

		if (tagCombinationList.UserTagCombinationLists != null)
		{
			foreach (var userTagCombinationList in tagCombinationList.UserTagCombinationLists)
			{
				// Array keys compare by reference, so two entries listing the same users do not
				// collide.
				userTagCombinationLists.Add(userTagCombinationList.Users, userTagCombinationList.TagCombinations);
			}
		}

		var sourceSettings = _tagCombinationListService.GetSourceSettings();

		// The body is checked before the source type, so a null body gets the invalid-list message
		// even when the source is not Manual.
		if (sourceSettings.SourceType != TagCombinationListSourceType.Manual)
		{
			return new ObjectResult("Tag combination source type is not set to 'Manual'. ") { StatusCode = StatusCodes.Status400BadRequest };
		}

		TagCombinationListDocument result;
		try
		{
			// Only InvalidTagNameException becomes a 400, and any other failure propagates;
			// CancellationToken.None keeps the save running even if the request is aborted.
			result = await _tagCombinationListService.SaveAsync(userTagCombinationLists, CancellationToken.None);
		}
		catch (InvalidTagNameException e)
		{
			return new ObjectResult("Cannot store tag combination list. " + e.Message) { StatusCode = StatusCodes.Status400BadRequest };
		}

		// The just-saved document is passed in, so the caller's view is built from what was
		// stored.
		var userTagCombinationsResult = await _tagCombinationListService.GetUserTagCombinationsAsync(result, _userAccessor.User.UserId, _userAccessor.User.Username, CancellationToken.None).ConfigureAwait(false);
		var tagCombinations = userTagCombinationsResult.Item2;
		return new ObjectResult(V3TagCombinationListResource.Create(_uris, tagCombinations));
	}

	private static string CreateETag(string a)
	{
		return "\"" + a + "\"";
	}
}
