/*
 * Lists the timeline environments a user can see and lets a user swap one environment for another
 * across their owned timelines. Both GET actions derive environments from the timelines the helper
 * returns: every returned environment counts as existing, but only those referenced by a returned
 * timeline count as accessible. The POST action finds the owned timelines on the old environment
 * and writes the new environment record. It copies over the old device display name, moves
 * screenshots, then re-homes each timeline under a lock.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases.Timelines;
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

		public V3EnvironmentsController(TimelinesHandlerHelper timelinesHandlerHelper,
			TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			ITimelineService timelineService,
			IUris uris,
			TimelineLockService timelineLockService,
			IUserAccessor userAccessor,
			ScreenshotsDatabase screenshotsDatabase,
			IUserDatabase userDatabase)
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

		[HttpGet(), ApiVersion(3)]
		public async Task<V3EnvironmentsResource> Get(bool ownedOnly, CancellationToken cancellationToken)
		{
			var environments = await GetAllAndAccessibleTimelineEnvironmentsAsync(ownedOnly, cancellationToken);
			var (allTimelineEnvironmentsGet, accessibleTimelineEnvironmentsGet) = environments;

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			// All users are loaded once and indexed by UserId, and ToDictionary throws if two
			// users share an id.
			var usersDic = users.ToDictionary(a => a.UserId);

			// The owner lookup returns null for an environment without an owner. Otherwise it
			// indexes the dictionary, which throws if no loaded user has that id.
			return V3EnvironmentsResource.Create(_uris, accessibleTimelineEnvironmentsGet,
				a => a == null ? null : usersDic[a.Value]);
		}

		[Route("{environmentId}")]
		[HttpGet(), ApiVersion(3)]
		public async Task<V3EnvironmentGetResource> Get(string environmentId, CancellationToken cancellationToken)
		{
			// Passing false here means existence is checked against every environment the helper
			// returns, not only owned ones.
			var environments = await GetAllAndAccessibleTimelineEnvironmentsAsync(false, cancellationToken);
			var (allTimelineEnvironmentsGet, accessibleTimelineEnvironmentsGet) = environments;
			var environment = allTimelineEnvironmentsGet.FirstOrDefault(a =>
				a.Environment.EnvironmentId.EqualsIgnoringCase(environmentId));
			// A missing environment gives NotFoundException. One that exists but is referenced by
			// no returned timeline gives SecurityException.
			if (environment == null) throw new NotFoundException("Environment does not exist: " + environmentId);

			var accessibleEnvironment = accessibleTimelineEnvironmentsGet.FirstOrDefault(a =>
				a.Environment.EnvironmentId.EqualsIgnoringCase(environmentId));
			if (accessibleEnvironment == null) throw new SecurityException("Not allowed.");

			ServerUser user = null;
			if (environment.OwnerId.HasValue)
				user = await _userDatabase.GetUserAsync(environment.OwnerId.Value, CancellationToken.None);

			return V3EnvironmentGetResource.Create(_uris, environment, user);
		}

		/// <summary>
		/// Every call in this action uses CancellationToken.None, so an aborted request does not
		/// stop the replacement partway through.
		/// </summary>
		[HttpPost(), ApiVersion(3)]
		public async Task<V3EnvironmentGetResource> Post([FromBody] V3EnvironmentPostResource environmentReplaceResource)
		{
			// The second argument is the same ownedOnly flag the GET actions pass, here true. Only
			// timelines returned under it are candidates for replacement.
			GetTimelinesResult timelinesGetResult = await _timelinesHandlerHelper.GetTimelinesAsync(null,
				true,
				null,
				null,
				IncludeTimelineSourceType.All,
				CancellationToken.None);
			var allTimelines = timelinesGetResult.Timelines;
			var ownedTimelinesWithReplacingEnvironmentId = allTimelines.Where(a =>
				a.EnvironmentId.EqualsIgnoringCase(environmentReplaceResource.ReplaceEnvironmentId)).ToArray();
			if (!ownedTimelinesWithReplacingEnvironmentId.Any())
				throw new NotFoundException("Owned timeline with environment does not exists: " +
				                            environmentReplaceResource.ReplaceEnvironmentId);
			var clientEnvironment = HttpContext.GetClientEnvironment();
			SystemEnvironment systemEnvironment;
			// Without an explicit environment in the body, the environment reported by the calling
			// client becomes the new one.
			if (environmentReplaceResource.Environment == null)
				systemEnvironment = clientEnvironment;
			else
			{
				systemEnvironment = new SystemEnvironment();
				environmentReplaceResource.Environment.Each(a => systemEnvironment.Add(a.Key, a.Value));
			}

			// The old record is read before the new one is written so that its device display name
			// can be carried over.
			var replacementTimelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(environmentReplaceResource.ReplaceEnvironmentId, CancellationToken.None);
			var timelineEnvironment = await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(systemEnvironment,
				_userAccessor.User.UserId,
				cancellationToken: CancellationToken.None);
			if (timelineEnvironment == null)
				throw new InvalidOperationException("Error updating system environment.");
			if (replacementTimelineEnvironment?.DeviceDisplayName != null)
			{
				// The new record is addressed by the new system environment's environmentId entry.
				// Reassigning timelineEnvironment makes the response show the copied name.
				timelineEnvironment = await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(systemEnvironment["environmentId"], replacementTimelineEnvironment.DeviceDisplayName,
					_userAccessor.User.UserId,
					cancellationToken: CancellationToken.None);
			}

			// The calling user's screenshots move from the old environment id to the new one
			// before any timeline changes.
			await
				_screenshotsDatabase.ReplaceEnvironmentAsync(_userAccessor.User.UserId.ToString(),
					environmentReplaceResource.ReplaceEnvironmentId,
					systemEnvironment["environmentId"],
					CancellationToken.None);

			foreach (var timeline in ownedTimelinesWithReplacingEnvironmentId)
			{
				// Each timeline is locked with a three-second timeout before it is changed, and
				// the lock is released when the using block ends.
				using (var timelineLock = await _timelineLockService
					       .LockAndGetTimelineForUpdateAsync(
						       timeline.TimelineKey,
						       TimeSpan.FromSeconds(3),
						       CancellationToken.None).ConfigureAwait(false))
				{
					// The id is checked again under the lock because the timeline may have been
					// re-homed after the unlocked read. Such timelines are skipped.
					if (!timelineLock.Timeline.EnvironmentId.EqualsIgnoringCase(environmentReplaceResource
						    .ReplaceEnvironmentId))
						continue;
					await _timelineService.SetHomeEnvironmentAsync(timelineLock.Timeline,
						systemEnvironment["environmentId"], false, clientEnvironment, CancellationToken.None);
				}
			}

			ServerUser user = null;
			if (timelineEnvironment.OwnerId.HasValue)
				user = await _userDatabase.GetUserAsync(timelineEnvironment.OwnerId.Value, CancellationToken.None);

			return V3EnvironmentGetResource.Create(_uris, timelineEnvironment, user);
		}
		/// <summary>
		/// Returns every environment the helper returned, plus the distinct subset referenced by
		/// returned timelines. Example: timelines on A, A and B with environments A, B and C give
		/// all = A, B, C and accessible = A, B.
		/// </summary>
		private async Task<(TimelineEnvironment[] AllTimelineEnvironments, TimelineEnvironment[] AccessibleTimelineEnvironments)> GetAllAndAccessibleTimelineEnvironmentsAsync(bool ownedOnly, CancellationToken cancellationToken)
		{
			GetTimelinesResult timelinesGetResult = await _timelinesHandlerHelper.GetTimelinesAsync(null,
				ownedOnly,
				null,
				null,
				IncludeTimelineSourceType.All,
				cancellationToken);

			// Keys use the default case-sensitive comparison, and duplicate ids throw. The lookup
			// below throws if a timeline names an environment missing from the result.
			var environmentsDic = timelinesGetResult.TimelineEnvironments.ToDictionary(a => a.Environment.EnvironmentId);
			var timelineEnvironments = timelinesGetResult.Timelines.Select(a => environmentsDic[a.EnvironmentId]);

			var timelineEnvironmentDictionaryValuesGets = environmentsDic.Values.ToArray();
			// Repeats collapse because each id maps to a single instance in the dictionary.
			var timelineEnvironmentsGets = timelineEnvironments.Distinct().ToArray();

			return (timelineEnvironmentDictionaryValuesGets, timelineEnvironmentsGets);

		}

	}
}
