/*
 * Serves and stores tag combination lists for the API. Reads return either every list or the
 * current user's lists, with the list hash sent as a quoted ETag so that an unchanged list yields
 * 304. Writes fold the resource into a map from user arrays to combinations, refuse unless the
 * source is manual, save, then return the current user's view of the saved document.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared.Tags;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TagCombinationListControllerHelper(
    TagCombinationListService tagCombinationListService,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IUris uris,
    IUserAccessor userAccessor)
{
    public async Task<IActionResult> GetTagCombinationListAsync(bool? getAll, HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        // The edit check guards only the full list. A false or missing getAll serves the caller's
        // own combinations without it.
        if (getAll ?? false)
        {
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTagCombinationLists);
        }

        // Both calls return a pair whose first item is the list hash and whose second item is the
        // combinations.
        var data = getAll ?? false
            ? await tagCombinationListService.GetAllTagCombinationsAsync(cancellationToken).ConfigureAwait(false)
            : await tagCombinationListService.GetUserTagCombinationsAsync(userAccessor.User.UserId,
                    userAccessor.User.Username, cancellationToken)
                .ConfigureAwait(false);

        var hash = data.Item1;

        var eTag = CreateETag(hash);
        var requestETag = httpContext.Request.Headers[HeaderNames.IfNoneMatch];
        // The ETag is added before the comparison, so a 304 response carries it too.
        httpContext.Response.Headers.Append(HeaderNames.ETag, eTag);

        // The header must equal the quoted hash exactly. A header with several values, or with a
        // differently formatted tag, falls through to a full response.
        if (requestETag == eTag)
        {
            return new StatusCodeResult(304);
        }
        
        return new ObjectResult(V3TagCombinationListResource.Create(uris, data.Item2));
    }

    public async Task<IActionResult> SetTagCombinationListAsync(V3TagCombinationListResource tagCombinationList)
    {
        var tagCombinationsByUsers = new Dictionary<string[], string[]>();

        if (tagCombinationList == null)
        {
            return new ObjectResult("Invalid tag combination list.")
            {
                StatusCode = 400
            };
        }

        if (tagCombinationList.TagCombinations != null)
        {
            tagCombinationsByUsers.Add([], tagCombinationList.TagCombinations);
        }

        if (tagCombinationList.UserTagCombinationLists != null)
        {
            foreach (var userCombination in tagCombinationList.UserTagCombinationLists)
            {
                // Array keys compare by reference, so two entries naming the same users are kept
                // apart instead of colliding.
                tagCombinationsByUsers.Add(userCombination.Users, userCombination.TagCombinations);
            }
        }

        // The source check runs after the map is built but before anything is saved, so a
        // non-manual source changes nothing.
        if (tagCombinationListService.GetSourceSettings().SourceType != TagCombinationListSourceType.Manual)
        {
            return new ObjectResult("Tag combination source type is not set to 'Manual'. ")
            {
                StatusCode = 400
            };
        }

        TagCombinationListDocument tagCombinationListDocument;

        try
        {
            // Only invalid tag names become a 400; other save errors propagate.
            tagCombinationListDocument = await tagCombinationListService.SaveAsync(tagCombinationsByUsers, CancellationToken.None);
        }
        catch (InvalidTagNameException ex)
        {
            return new ObjectResult("Cannot store tag combination list. " + ex.Message)
            {
                StatusCode = 400
            };
        }

        var tagCombinationListAndHash = await tagCombinationListService
            .GetUserTagCombinationsAsync(tagCombinationListDocument, userAccessor.User.UserId,
                userAccessor.User.Username, CancellationToken.None)
            .ConfigureAwait(false);
        var savedTagCombinations = tagCombinationListAndHash.Item2;

        return new ObjectResult(V3TagCombinationListResource.Create(uris, savedTagCombinations));
    }

    /// <summary>
    /// Wraps the hash in double quotes, so abc becomes "abc", the form compared against
    /// If-None-Match.
    /// </summary>
    private static string CreateETag(string hash)
    {
        return "\"" + hash + "\"";
    }
}
