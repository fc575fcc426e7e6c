/*
 * Builds tag editor data for a user's server tag timeline and applies edits to it. Reads roll the
 * timeline's activities up into usage statistics per tag and per tag combination, and writes
 * delete, rename or recolor a tag or a combination. Each timeline-bound method first calls
 * CheckAccessToTimelineAndGetTimelineAsync, which yields null when the user has no such timeline
 * and throws when edit access is refused. Each write then runs inside LockTimelineAndExecuteAsync
 * against the locked timeline. GetUserIdsForTagEditingAsync stands apart, turning a user/team
 * selection into user ids.
 */
using System.Collections.ObjectModel;
using System.Data;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;
using System.Security;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TagEditorService
{
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly TimelineLockService _timelineLockService;
	private readonly TagService _tagService;
	private readonly IActivityReader _activityReader;
	private readonly ReportService _reportService;
	private readonly GroupService _groupService;
	private readonly TeamDatabase _teamDatabase;
	private readonly IUserDatabase _userDatabase;
	private readonly IUserAccessor _userAccessor;

	public TagEditorService(ServerTagTimelineService serverTagTimelineService,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		TimelineServiceHelper timelineServiceHelper,
		TimelineLockService timelineLockService,
		TagService tagService,
		IActivityReader activityReader,
		ReportService reportService,
		GroupService groupService,
		TeamDatabase teamDatabase,
		IUserDatabase userDatabase,
		IUserAccessor userAccessor)
	{
		_serverTagTimelineService = serverTagTimelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_timelineServiceHelper = timelineServiceHelper;
		_timelineLockService = timelineLockService;
		_tagService = tagService;
		_activityReader = activityReader;
		_reportService = reportService;
		_groupService = groupService;
		_teamDatabase = teamDatabase;
		_userDatabase = userDatabase;
		_userAccessor = userAccessor;
	}

	/// <summary>
	/// Returns null either when the user has no server tag timeline or when the activity report
	/// cannot be obtained in time; otherwise returns both the per-combination and the per-tag
	/// aggregates built from the same activity array.
	/// </summary>
	public async Task<TagEditorData?> GetTagEditorTags(int userId, CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return null;
		}

		// Waits at most five seconds for the timeline's Activity report, passing the last change
		// sequence (null if there is none); a null result ends the call with null before any
		// activities are read.
		var report = await _reportService.WaitForReportAsync("Activity", timeline.PublishKey,
			timeline.GetLastChangeId()?.Sequence, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
		if (report is null)
		{
			return null;
		}

		// Only this timeline's key is queried, and the activities are materialized once because
		// both aggregations below enumerate them.
		var query = new GetActivitiesQuery.General(new[] { timeline.TimelineKey });
		var activities = await
			_activityReader.GetAsync(query, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

		// Flattens every group of every activity, drops groups whose name contains the billable
		// label, and buckets by group name. Example: "Design" on activities 09:00–10:30 and
		// 13:00–13:30 gives NumberOfUses 2, TotalTime 1.5 + 0.5 = 2.0 hours, and LastUsedTime from
		// the 13:00 start. Key, color, common id and type come from the first group in the bucket;
		// IconHash is a color when that group has no 16-pixel icon, else the icon's hash.
		var tags = activities
			.SelectMany(a => a.GroupList.Groups.Where(g => !g.Name.Contains(TagLabels.Billable))
				.Select(g => (Group: g, StartTime: a.StartTime, EndTime: a.EndTime)))
			.GroupBy(a => a.Group.Name)
			.Select(a => new TagEditorTag(
				Name: a.First().Group.Key,
				Key: a.Key,
				LastUsedTime: JsonHelper.ToJsonDateTime(a.Max(g => g.StartTime)),
				NumberOfUses: a.Count(),
				TotalTime: a.Sum(g => (g.EndTime - g.StartTime).TotalHours),
				CommonId: a.First().Group.CommonId,
				Color: a.First().Group.Color,
				ReportGroupType: a.First().Group.ReportGroupType,
				IconHash: a.First().Group?.Icon16 is null
					? TagUtil.GetColor(a.First().Group.Color, new[] { a.First().Group }, g => g.Color, g => g.SkipColor)
					: HashHelper.GetIconHash(a.First().Group.Icon16!)))
			.ToArray();

		// Buckets whole activities by activity name, so a count here is a number of activities,
		// not of groups. Billability is read from the combination name itself, the display name
		// lists its single tags without labels, and the color gets a "#" prefix while the icon
		// fallback color does not.
		var tagCombinations = activities
			.GroupBy(a => a.Name)
			.Select(a => new TagEditorTagCombination(
				new TagEditorTagCombinationsTag(
					a.First().GroupList.Key,
					string.Join(", ", TagUtil.GetDisplayNameWithoutLabels(
						TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a.Key))),
					TagLabels.IsBillable(a.Key),
					"#" + TagUtil.GetColor(a.First().GroupList.Color, a.First().GroupList.Groups,
						g => g.Color, g => g.SkipColor),
					a.First().GroupList.ReportGroupType,
					a.First().Group?.Icon16 is null
						? TagUtil.GetColor(a.First().GroupList.Color, a.First().GroupList.Groups, g => g.Color, g => g.SkipColor)
						: HashHelper.GetIconHash(a.First().Group!.Icon16!)),
				JsonHelper.ToJsonDateTime(a.Max(g => g.StartTime)),
				a.Count(),
				a.Sum(g => (g.EndTime - g.StartTime).TotalHours),
				a.First().CommonGroupListId))
			.ToArray();

		return new TagEditorData(tagCombinations, tags);
	}

	/// <summary>
	/// All write methods share this shape: they silently return when no timeline exists, and they
	/// wrap the single id in a one-element collection for the bulk service call.
	/// </summary>
	public async Task DeleteTagCombination(int groupListId, int userId, CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return;
		}

		await LockTimelineAndExecuteAsync(timeline.TimelineKey, t =>
			_tagService.DeleteTagListsAsync(t, new[] { groupListId }, cancellationToken), cancellationToken).ConfigureAwait(false);
	}

	public async Task DeleteTag(int groupId, int userId, CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return;
		}

		await LockTimelineAndExecuteAsync(timeline.TimelineKey, t =>
			_tagService.DeleteTagsAsync(t, new[] { groupId }, cancellationToken), cancellationToken).ConfigureAwait(false);
	}

	public async Task RenameTagCombination(int groupListId, string newName, int userId, CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return;
		}

		// Rename goes through the tag service with both boolean options set to true.
		await LockTimelineAndExecuteAsync(timeline.TimelineKey, t =>
				_tagService.RenameTagListsAsync(t, new[] { new Tuple<int, string>(groupListId, newName) }, true, true, cancellationToken),
			cancellationToken).ConfigureAwait(false);
	}

	public async Task RenameTag(int groupId, string newName, int userId, CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return;
		}

		await LockTimelineAndExecuteAsync(timeline.TimelineKey,
			t => _tagService.RenameTagsAsync(t, new[] { groupId }, newName, true, cancellationToken),
			cancellationToken).ConfigureAwait(false);
	}

	public async Task ChangeTagCombinationColorAsync(int groupListId, string newColor, int userId,
		CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return;
		}

		// Only the given combination's color is changed; the second mapping is passed as an empty
		// dictionary.
		await LockTimelineAndExecuteAsync(timeline.TimelineKey, t =>
			_tagService.ChangeTagListsColorAsync(t, new Dictionary<int, string> { { groupListId, newColor } },
				ReadOnlyDictionary<int, Tuple<string, bool>>.Empty, cancellationToken), cancellationToken).ConfigureAwait(false);
	}

	public async Task ChangeTagColorAsync(int groupId, string newColor, int userId,
		CancellationToken cancellationToken)
	{
		var timeline = await CheckAccessToTimelineAndGetTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
		if (timeline is null)
		{
			return;
		}

		// Unlike a combination's color, a single tag's color is changed through the group service.
		await LockTimelineAndExecuteAsync(timeline.TimelineKey,
			t => _groupService.ChangeGroupColorAsync(t, new[] { groupId }, newColor, cancellationToken),
			cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A null userId with teamId 0 returns every user, archived ones included. A null teamId
	/// returns one id, where userId 0 means the current user. Otherwise the team's members are
	/// returned, restricted to the given userId when one is set.
	/// </summary>
	public async Task<IEnumerable<int>> GetUserIdsForTagEditingAsync(int? userId, int? teamId,
		CancellationToken cancellationToken)
	{
		if (userId == null && teamId == 0)
		{
			var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = true }, cancellationToken)
				.ConfigureAwait(false);
			return allUsers.Select(u => u.UserId);
		}

		if (teamId == null)
		{
			return new[] { userId == 0 ? _userAccessor.User.UserId : userId!.Value };
		}

		var team = await _teamDatabase.GetAsync(teamId.Value, cancellationToken);
		if (team == null)
		{
			// A missing team is reported by throwing rather than by an empty result.
			throw new NoNullAllowedException("Team should not be null");
		}

		// Members with an EnvironmentId are excluded, and the query runs lazily on the loaded
		// members.
		return team.Members
			.Where(m => m.EnvironmentId == null && (userId == null || m.UserId == userId))
			.Select(m => m.UserId);
	}

	/// <summary>
	/// Raises SecurityException instead of returning null when access is denied, so callers can
	/// tell "no timeline" apart from "not allowed".
	/// </summary>
	private async Task<Timeline?> CheckAccessToTimelineAndGetTimelineAsync(int userId, CancellationToken cancellationToken)
	{
		var timeline = await _serverTagTimelineService.GetServerTagTimelineAsync(userId, cancellationToken)
			.ConfigureAwait(false);
		if (timeline is null)
		{
			return null;
		}

		// The environment is loaded only when the timeline has one, and it is used only to build
		// the device display name for the access check.
		var environment =
			timeline.EnvironmentId == null
				? null
				: await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
		// Edit-content access is required even for GetTagEditorTags, which only reads.
		var hasAccess = await _timelineServiceHelper
			.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(environment),
				timeline.EnvironmentId, TimelineAccessType.EditContent, cancellationToken).ConfigureAwait(false);
		if (!hasAccess)
		{
			throw new SecurityException("Not allowed.");
		}

		return timeline;
	}

	/// <summary>
	/// Takes the update lock with a ten-second timeout and hands the function the timeline held by
	/// the lock, not the instance loaded during the access check; the lock is disposed when the
	/// method exits, whether the function completes or throws.
	/// </summary>
	private async Task LockTimelineAndExecuteAsync(string timelineKey, Func<Timeline, Task> func, CancellationToken cancellationToken)
	{
		using var timelineLock = await _timelineLockService
			.LockAndGetTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

		await func.Invoke(timelineLock.Timeline).ConfigureAwait(false);
	}
}
