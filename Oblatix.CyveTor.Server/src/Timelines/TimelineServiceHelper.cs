/*
 * Checks timelines against the current user's rights. Timelines come from ITimelineService and are
 * then either filtered as an array or checked one at a time, throwing SecurityException on
 * refusal. Read and EditContent become operations checked against ownership, the authorization
 * token and the team members the user is authorized for. Write and WriteNoLock need only ownership
 * or EditTimelines. With no user present, the filter and these checks grant access, but any other
 * access type is still refused.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using System.Security;

namespace Oblatix.CyveTor.Server.Timelines;

public class TimelineServiceHelper
{
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly ITimelineService _timelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly TeamMembersChecker _teamMembersChecker;

	public TimelineServiceHelper(
		IUserAccessor userAccessor,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		ITimelineService timelineService,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		TeamMembersChecker teamMembersChecker)
	{
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_timelineService = timelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_teamMembersChecker = teamMembersChecker;
	}

	// Ova metoda je sličan kao i ova dole, samo što ova ne radi upit na bazu za timelineima, nego ih filtrira.
	public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(
		Timeline[] timelines,
		CancellationToken cancellationToken)
	{
		// The trailing Timelines segment keeps this overload's profiler label apart from the
		// parameterless overload's label.
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.{nameof(GetTimelinesVisibleToCurrentUserAsync)}.{nameof(Timelines)}"))
		{
			return await GetAuthorizedTimelinesAsync(timelines, Operation.ViewTimelines, cancellationToken);
		}
	}

	// Ova funkcija će dohvatiti sve timeline-ove koji se mogu vidjeti, i to onoga cijeg je vlasnika da se timeline može vidjeti.
	public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(
		CancellationToken cancellationToken)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.{nameof(GetTimelinesVisibleToCurrentUserAsync)}"))
		{
			// Every timeline is loaded and then filtered in memory, so the cost grows with the
			// total number of timelines, not with the number visible.
			var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

			var result = await GetTimelinesVisibleToCurrentUserAsync(allTimelines, cancellationToken);

			return result;
		}
	}

	/// <summary>
	/// Returns the timelines the current user may use for the given operation, keeping their input
	/// order.
	/// </summary>
	public async Task<Timeline[]> GetAuthorizedTimelinesAsync(
		Timeline[] timelines,
		Operation operation,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.{nameof(GetAuthorizedTimelinesAsync)}.{nameof(Timelines)}"))
		{
			// These shortcuts return the input array itself and skip the team lookup. For example,
			// if user 7 owns every timeline, the array comes back untouched. User is read only
			// after HasValue has been checked.
			if(timelines.Length == 0
				|| !_userAccessor.HasValue
				|| timelines.All(t => t.OwnerId == _userAccessor.User.UserId)
				|| _authorizationTokenAccessor.Token.IsAuthorized(operation))
			{
				return timelines;
			}

			// The team-member lookup runs once per call, not once per timeline.
			var otherTeamMembersUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);

			return timelines.Where(timeline =>
			{
				// A timeline passes if the user owns it, or if an authorized team member covers
				// both its owner and its environment.
				return timeline.OwnerId == _userAccessor.User.UserId
					|| (otherTeamMembersUserIsAuthorized.Any()
					&& otherTeamMembersUserIsAuthorized.Any(tm => tm.Includes(timeline.OwnerId, timeline.EnvironmentId)));
			}).ToArray();
		}
	}

	public async Task<Timeline> GetTimelineAsync(
		string timelineKey,
		TimelineAccessType accessType,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.GetTimeline"))
		{
			// A missing timeline becomes NotFoundException here, while a refused one has already
			// thrown SecurityException inside GetTimelineOrNullAsync.
			var timeline = await GetTimelineOrNullAsync(timelineKey, accessType, cancellationToken).ConfigureAwait(false);
			if(timeline == null)
				throw new NotFoundException("Timeline does not exist: " + timelineKey);

			return timeline;
		}
	}

	public async Task<Timeline?> GetTimelineOrNullAsync(
		string timelineKey,
		TimelineAccessType accessType,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.GetTimelineOrNull"))
		{
			// A timeline that does not exist returns null before any access check, so callers get
			// null rather than a refusal.
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if(timeline == null)
				return null;

			await AssertAccessToTimelineAsync(timeline, accessType, cancellationToken).ConfigureAwait(false);

			return timeline;
		}
	}

	public async Task AssertAccessToTimelineAsync(
		Timeline timeline,
		TimelineAccessType accessType,
		CancellationToken cancellationToken)
	{
		// The environment is fetched only so that the next overload can derive the timeline's
		// device display name.
		var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

		await AssertAccessToTimelineAsync(timeline, timelineEnvironment, accessType, cancellationToken).ConfigureAwait(false);
	}

	public async Task AssertAccessToTimelineAsync(
		Timeline timeline,
		TimelineEnvironment? timelineEnvironment,
		TimelineAccessType accessType,
		CancellationToken cancellationToken)
	{
		var hasAccess = await HasAccessToTimelineAsync(timeline, timelineEnvironment, accessType, cancellationToken).ConfigureAwait(false);
		if(!hasAccess)
			throw new SecurityException("Not allowed.");
	}

	public Task<bool> HasAccessToTimelineAsync(
		Timeline timeline,
		TimelineEnvironment? timelineEnvironment,
		TimelineAccessType accessType,
		CancellationToken cancellationToken)
	{
		return HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, accessType, cancellationToken);
	}

	public async Task<bool> HasAccessToTimelineAsync(
		int ownerId,
		string? deviceName,
		string? environmentId,
		TimelineAccessType accessType,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.HasAccessToTimeline"))
		{
			// Read and EditContent go through operation and team checks; Write and WriteNoLock
			// need ownership or EditTimelines; any other type is refused.
			if(accessType == TimelineAccessType.Read)
			{
				// Passing Read as ViewTimelines means a token granting ViewTimelines, or a team
				// member covering the owner and environment, is enough without ownership.
				return await IsAuthorizedForTimelineAsync(Operation.ViewTimelines, ownerId, environmentId, cancellationToken).ConfigureAwait(false);
			}
			else if (accessType == TimelineAccessType.EditContent)
			{
				return await IsAuthorizedForTimelineAsync(Operation.EditContent, ownerId, environmentId, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				return accessType == TimelineAccessType.Write || accessType == TimelineAccessType.WriteNoLock
					? HasWriteAccessToTimeline(ownerId)
					: false;
			}
		}
	}

	public async Task<bool> IsAuthorizedForTimelineAsync(
		Operation operation,
		int ownerId,
		string? environmentId,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.{nameof(IsAuthorizedForTimelineAsync)}"))
		{
			// Team members are fetched before IsAuthorized runs, so this lookup happens even when
			// the user owns the timeline.
			var otherTeamMembersUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);

			// A missing user is passed as null, which IsAuthorized treats as granting access.
			return IsAuthorized(_userAccessor.HasValue ? _userAccessor.User : null, operation, otherTeamMembersUserIsAuthorized, ownerId, environmentId);
		}
	}

	/// <summary>
	/// This check is synchronous and never consults team members, so team membership alone cannot
	/// grant Write access.
	/// </summary>
	public bool HasWriteAccessToTimeline(int ownerId)
	{
		return CanEdit(_userAccessor.HasValue ? _userAccessor.User : null, ownerId);
	}

	private bool CanEdit(ServerUser? user, int ownerId)
	{
		// EditTimelines on the token is checked, not the requested operation, so owning the
		// timeline or holding that one right is what decides.
		return user == null
			|| user.UserId == ownerId
			|| _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines);
	}

	private bool IsAuthorized(
		ServerUser? user,
		Operation operation,
		IEnumerable<TeamMember> otherUserIdsCurrentUserIsAuthorized,
		int ownerId,
		string? environmentId)
	{
		using (Profiler.Task($"{nameof(TimelineServiceHelper)}.CanView"))
		{
			// Checks run from cheapest to costliest, with the team-member scan last. For example,
			// with owner 5 and environment "a", a team member whose Includes(5, "a") is true
			// grants access.
			return user == null
				|| user.UserId == ownerId
				|| _authorizationTokenAccessor.Token.IsAuthorized(operation)
				|| otherUserIdsCurrentUserIsAuthorized.Any(tm => tm.Includes(ownerId, environmentId));
		}
	}
}
