/*
 * Lists and fetches the timeline environments visible to the current user, and moves the user's
 * timelines from one environment id to another. Both GET actions share a helper that loads
 * timelines with their environments and picks out the environments those timelines reference. The
 * POST writes the new environment record, carries over the old device display name, moves
 * screenshots, and re-homes each matching timeline under its own lock.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3
{
  [Route("api/environments")]
  [Authorize]
  public class V3EnvironmentsController : Controller
  {
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ITimelineService _timelineService;
    private readonly IUris _uris;
    private readonly TimelineLockService _timelineLockService;
    private readonly IUserAccessor _userAccessor;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly IUserDatabase _userDatabase;

    public V3EnvironmentsController(TimelinesHandlerHelper timelinesHandlerHelper, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
      ITimelineService timelineService, IUris uris, TimelineLockService timelineLockService, IUserAccessor userAccessor, 
      ScreenshotsDatabase screenshotsDatabase, IUserDatabase userDatabase)
    {
      _timelinesHandlerHelper = timelinesHandlerHelper;
      _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
      _timelineService = timelineService;
      _uris = uris;
      _timelineLockService = timelineLockService;
      _userAccessor = userAccessor;
      _screenshotsDatabase = screenshotsDatabase;
      _userDatabase = userDatabase;
    }

    [HttpGet]
    [ApiVersion(3)]
    public async Task<V3EnvironmentsResource> Get(bool ownedOnly, CancellationToken cancellationToken)
    {
      var (allEnvironments, ownedEnvironments) = await GetAllAndAccessibleTimelineEnvironmentsAsync(ownedOnly, cancellationToken);


      // Users are keyed by UserId so each environment's owner resolves in the lambda. A null owner
      // id maps to null, while an id missing from the user list makes the indexer throw
      // KeyNotFoundException.
      var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
      
      return V3EnvironmentsResource.Create(
        _uris,
        ownedEnvironments,
        uId => uId != null ? users[uId.Value] : null);
    }

    [Route("{environmentId}")]
    [HttpGet]
    [ApiVersion(3)]
    public async Task<V3EnvironmentGetResource> Get(string environmentId, CancellationToken cancellationToken)
    {
      // ownedOnly is false here, so the timeline query is not narrowed before the two lookups
      // below.
      var (allEnvironments, ownedEnvironments) = await GetAllAndAccessibleTimelineEnvironmentsAsync(false, cancellationToken);

      var environment = allEnvironments.FirstOrDefault(x => x.Environment.EnvironmentId.EqualsIgnoringCase(environmentId));
      // An id absent from every environment gives NotFoundException. One that exists but is
      // referenced by no returned timeline gives SecurityException. Both matches ignore case.
      if (environment == null)
        throw new NotFoundException($"Environment does not exist: {environmentId}");

      var ownedEnvironment = ownedEnvironments.FirstOrDefault(x => x.Environment.EnvironmentId.EqualsIgnoringCase(environmentId));
      if (ownedEnvironment == null)
        throw new SecurityException("Not allowed.");

      ServerUser? owner = null;
      if (environment.OwnerId.HasValue)
        owner = await _userDatabase.GetUserAsync(environment.OwnerId.Value, CancellationToken.None);

      return V3EnvironmentGetResource.Create(_uris, environment, owner);
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<V3EnvironmentGetResource?> Post([FromBody] V3EnvironmentPostResource environmentReplaceResource)
    {
      // Timelines are filtered case-insensitively on the old environment id. An empty result stops
      // the request with NotFoundException before anything is written.
      var getTimelinesResult = await _timelinesHandlerHelper.GetTimelinesAsync(null, true, null, null, IncludeTimelineSourceType.All, CancellationToken.None);
      var ownedTimelinesWithReplacingEnvironmentId = getTimelinesResult.Timelines.Where(x => x.EnvironmentId.EqualsIgnoringCase(environmentReplaceResource.ReplaceEnvironmentId)).ToArray();
      
      if (!ownedTimelinesWithReplacingEnvironmentId.Any())
        throw new NotFoundException($"Owned timeline with environment does not exists: {environmentReplaceResource.ReplaceEnvironmentId}");
      
      SystemEnvironment clientEnvironment = HttpContext.GetClientEnvironment();
      // A body-supplied map replaces the request's environment by copying each key and value into
      // a fresh SystemEnvironment. The request's own environment is still passed to
      // SetHomeEnvironmentAsync below.
      var systemEnvironment = environmentReplaceResource.Environment == null
        ? clientEnvironment
        : new SystemEnvironment().Also(info =>
          {
            environmentReplaceResource.Environment.Each(kv => info.Add(kv.Key, kv.Value));
          });

      // The old record is read before the new one is written so that its device display name can
      // be copied across. A missing record is tolerated by the null check below.
      var replacementTimelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(environmentReplaceResource.ReplaceEnvironmentId, CancellationToken.None);
      // The new environment is stored under the current user. A null result aborts with
      // InvalidOperationException before any screenshots or timelines are touched.
      var timelineEnvironment = await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(systemEnvironment, _userAccessor.User.UserId, false, CancellationToken.None);
      if (timelineEnvironment == null)
        throw new InvalidOperationException("Error updating system environment.");

      if (replacementTimelineEnvironment?.DeviceDisplayName != null)
        timelineEnvironment = await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(systemEnvironment["environmentId"], replacementTimelineEnvironment.DeviceDisplayName,
          _userAccessor.User.UserId, false, CancellationToken.None);

      // Screenshots under the old environment id move to the new id, scoped by the user id as a
      // string.
      await _screenshotsDatabase.ReplaceEnvironmentAsync(_userAccessor.User.UserId.ToString(), environmentReplaceResource.ReplaceEnvironmentId, systemEnvironment["environmentId"], CancellationToken.None);
      
      foreach (var timelineToBeUpdated in ownedTimelinesWithReplacingEnvironmentId)
      {
        // Each timeline is locked separately with a three-second timeout, and the using
        // declaration releases the lock at the end of each pass.
        using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineToBeUpdated.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None)
          .ConfigureAwait(false);

        // The id is checked again on the locked copy, because the list was read without a lock and
        // the timeline may already have moved.
        if (timelineLock.Timeline.EnvironmentId.EqualsIgnoringCase(environmentReplaceResource.ReplaceEnvironmentId))
          await _timelineService.SetHomeEnvironmentAsync(timelineLock.Timeline, systemEnvironment["environmentId"]!, false, clientEnvironment, CancellationToken.None);
      }

      ServerUser? owner = null;
      if (timelineEnvironment.OwnerId.HasValue)
        owner = await _userDatabase.GetUserAsync(timelineEnvironment.OwnerId.Value, CancellationToken.None);

      return V3EnvironmentGetResource.Create(_uris, timelineEnvironment, owner);
    }

    /// <summary>
    /// ToDictionary throws on a duplicate EnvironmentId, and the lookup throws if a timeline's
    /// environment is missing from the result. Distinct keeps one entry when several timelines
    /// share an environment.
    /// </summary>
    private async Task<(TimelineEnvironment[] allEnvironments, TimelineEnvironment[] ownedEnvironments)> GetAllAndAccessibleTimelineEnvironmentsAsync(bool ownedOnly,
      CancellationToken cancellationToken)
    {
      var getTimelinesResult = await _timelinesHandlerHelper.GetTimelinesAsync(null, ownedOnly, null, null, IncludeTimelineSourceType.All, cancellationToken);
      var environmentsDic = getTimelinesResult.TimelineEnvironments.ToDictionary(x => x.Environment.EnvironmentId);
      var ownedEnvironments = getTimelinesResult.Timelines.Select(t => environmentsDic[t.EnvironmentId]).Distinct().ToArray();
      return (environmentsDic.Values.ToArray(), ownedEnvironments);
    }
  }
}
