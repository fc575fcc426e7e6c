/*
 * Loads and deletes timelines for API handlers after checking the caller's access. On a load,
 * AssertTimelineAccessAsync throws NotFoundException for a missing or excluded timeline, loads the
 * environment when one is set, and throws SecurityException when TimelineServiceHelper denies
 * access; the result then gets the single owner and the current lock state. A delete applies the
 * same write check, adds a private and change-log rule, and deletes while holding the timeline
 * lock. Both key-based entry points log a built error message and rethrow any failure not caused
 * by cancellation.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TimelineHandlerHelper
{
	private readonly ITimelineService _timelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly ErrorHelper _errorHelper;
	private readonly IUserDatabase _userDatabase;
	private readonly TimelineLockService _timelineLockService;

	public TimelineHandlerHelper(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper, ErrorHelper errorHelper, IUserDatabase userDatabase, TimelineLockService timelineLockService)
	{
		_timelineService = timelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_timelineServiceHelper = timelineServiceHelper;
		_errorHelper = errorHelper;
		_userDatabase = userDatabase;
		_timelineLockService = timelineLockService;
	}

	public async Task<GetTimelineResult> GetTimelineAsync(string timelineKey, TimelineAccessType accessType, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
	{
		try
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			return await GetTimelineAsync(timeline, accessType, includeTimelineSourceType, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
		{
			var message = await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken).ConfigureAwait(false);
			ApplicationLog.WriteError(message);
			throw;
		}
	}

	public async Task<GetTimelineResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
	{
		var timelineEnvironment = await AssertTimelineAccessAsync(timeline, accessType, includeTimelineSourceType, cancellationToken).ConfigureAwait(false);

		// Single throws unless the lookup returns exactly one user for OwnerId.
		var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).Single();
		// The lock state is read only after access is granted and may change once returned.
		return new GetTimelineResult(timeline, timelineEnvironment, owner, _timelineLockService.IsTimelineLocked(timeline.TimelineKey));
	}

	private async Task<TimelineEnvironment> AssertTimelineAccessAsync(Timeline timeline, TimelineAccessType accessType, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
	{
		// A null timeline and one excluded by includeTimelineSourceType both give the same
		// NotFoundException, so callers cannot tell them apart.
		if (timeline == null || !includeTimelineSourceType.Includes(timeline))
		{
			throw new NotFoundException("Timeline does not exist.");
		}

		var environment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

		// The environment may be null here and is passed to GetDeviceDisplayName as it is.
		var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(environment), timeline.EnvironmentId, accessType, cancellationToken).ConfigureAwait(false);
		if (!hasAccess)
		{
			throw new SecurityException("Not allowed.");
		}

		return environment;
	}

	public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
	{
		try
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

			// An unknown key returns quietly instead of raising not found.
			if (timeline != null)
			{
				// Private timelines and those without a public change log are reported as not
				// existing, before any access check.
				if (timeline.IsTimelinePrivate() || timeline.PublicChangeLog == null)
				{
					throw new NotFoundException("Timeline does not exist");
				}

				var environment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

				var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(environment), timeline.EnvironmentId, TimelineAccessType.Write, cancellationToken).ConfigureAwait(false);
				if (!hasAccess)
				{
					throw new SecurityException("Not allowed.");
				}

				// The lock is requested with a 10-second timeout; leaving the using block releases
				// it after the delete, even when the delete throws.
				using (await _timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
				{
					await _timelineService.DeleteTimelineAsync(timelineKey, "ApiRequest", null, cancellationToken).ConfigureAwait(false);
				}
			}
		}
		catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
		{
			var message = await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken).ConfigureAwait(false);
			ApplicationLog.WriteError(message);
			throw;
		}
	}
}
