/*
 * Reads and deletes one timeline over the version-3 API. GET loads the timeline with Read access
 * and all source types, checks whether it is a server-tag timeline and whether the user has
 * edit-content access, and builds the resource; DELETE passes the key to the handler helper.
 */
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/timelines/{timelineKey}")]
[Authorize]
public class V3TimelineController : Controller
{
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ServerTagTimelineService _serverTagTimelineService;

    public V3TimelineController(
        TimelineHandlerHelper timelineHandlerHelper,
        IUris uris,
        IUserAccessor userAccessor,
        TimelineServiceHelper timelineServiceHelper,
        ServerTagTimelineService serverTagTimelineService)
    {
        _timelineHandlerHelper = timelineHandlerHelper;
        _uris = uris;
        _userAccessor = userAccessor;
        _timelineServiceHelper = timelineServiceHelper;
        _serverTagTimelineService = serverTagTimelineService;
    }

    /// <summary>
    /// The resource is returned as a plain object, so it is serialized directly. When
    /// includeAllPropertyValues is true, the comma-separated knownPropertyValueHashes string is
    /// split and handed to the property creator: "a,b" becomes ["a","b"], and a missing value stays
    /// null. When it is false, the default creator is used and the hashes are ignored.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<object> Get(
        string timelineKey,
        bool includeAllPropertyValues,
        string? knownPropertyValueHashes,
        CancellationToken cancellationToken)
    {
        var result = await _timelineHandlerHelper.GetTimelineAsync(
            timelineKey,
            TimelineAccessType.Read,
            IncludeTimelineSourceType.All,
            cancellationToken: cancellationToken);

        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(result.Timeline);
        
        // The EditContent check only fills a flag in the resource and does not block the read.
        var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
            result.Timeline, result.TimelineEnvironment, TimelineAccessType.EditContent, cancellationToken);
        
        return V3TimelineResource.Create(
            _uris,
            _userAccessor,
            result.Owner,
            result.Timeline,
            result.TimelineEnvironment,
            TimelineUpdateState.Get(result.IsUpdating),
            propertyResourceCreator: includeAllPropertyValues
                ? V3TimelinePropertyResource.CreateWithAllPropertyValues(knownPropertyValueHashes?.Split(','))
                : V3TimelinePropertyResource.CreateDefault,
            isServerTagTimeline: isServerTagTimeline,
            hasAccessToTimeline: hasAccess);
    }

    [HttpDelete]
    [ApiVersion(3)]
    public async Task Delete(string timelineKey)
    {
        // Deletion ignores request cancellation. When the helper completes, the action returns an
        // empty success response; failures surface as exceptions from the helper.
        await _timelineHandlerHelper.DeleteTimelineAsync(timelineKey, CancellationToken.None);
    }
}
