/*
 * Turns a batch of legacy activity updates into ordered change-log entries for one timeline.
 * CreateChangesAsync handles folders, groups, group lists and activities in that parent-to-child
 * order. For each kind it loads the stored changes for every referenced source ID, then appends
 * creates or updates, writing each new change back into that kind's lookup so later kinds resolve
 * their parents through it. Deletes follow, child kinds first. LegacyTimelineChanges holds the
 * shared state: the collected changes, the entity-to-source-ID map, and the change and entity
 * counters, which must advance one step per change.
 */
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public class LegacyTimelineChangeGenerator
{
	private readonly ITimelineService _timelineService;
	private readonly GlobalAppSettings _appSettings;

	public LegacyTimelineChangeGenerator(ITimelineService timelineService, GlobalAppSettings appSettings)
	{
		_timelineService = timelineService;
		_appSettings = appSettings;
	}

	/// <summary>
	/// Throws ArgumentException before any lookup if a source ID repeats within one kind; deleted
	/// IDs with no stored change produce nothing.
	/// </summary>
	public async Task<LegacyTimelineChanges> CreateChangesAsync(Timeline timeline, ActivityUpdatesResource activityUpdates, CancellationToken cancellationToken)
	{
		using var task = Profiler.Task();
		AssertNoDuplicates(activityUpdates);

		var changes = new LegacyTimelineChanges(timeline);

		Dictionary<string, Change> existingFolders;
		Dictionary<string, Change> existingGroups;
		Dictionary<string, Change> existingGroupLists;
		Dictionary<string, Change> existingActivities;

		//Create Folders.
		using (Profiler.Task("FolderCreatesAndUpdates"))
		{
			// Folder IDs referenced by groups are loaded too, so a group whose folder is not in
			// this batch can still resolve it through existingFolders.
			var folderIds = (activityUpdates.Folders?.Select(f => f.FolderId) ?? [])
				.Union(activityUpdates.Groups?.Where(g => g.FolderId != null).Select(g => g.FolderId) ?? [])
				.Union(activityUpdates.DeletedFolderIds ?? [])
				.Distinct()
				.ToArray();

			existingFolders = folderIds.Any()
				? await _timelineService.GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.Folder, folderIds, cancellationToken).ConfigureAwait(false)
				: new Dictionary<string, Change>();

			FillCreatesAndUpdates(
				changes,
				existingFolders,
				entityType: EntityTypes.Folder,
				resources: activityUpdates.Folders,
				getSourceId: r => r.FolderId,
				create: LegacyEntityValueFactory.CreateFolder,
				createIfNew: _ => true
			);
		}

		//Create Groups.
		using (Profiler.Task("GroupCreatesAndUpdates"))
		{
			// Groups referenced by group lists and activities are included for the same reason,
			// since CreateGroupList and CreateActivity both receive existingGroups.
			var groupIds = (activityUpdates.Groups?.Select(g => g.GroupId) ?? [])
				.Union(activityUpdates.GroupLists?.SelectMany(g => g.GroupIds) ?? [])
				.Union(activityUpdates.Activities?.Where(a => a.GroupId != null).Select(a => a.GroupId) ?? [])
				.Union(activityUpdates.DeletedGroupIds ?? [])
				.Distinct()
				.ToArray();

			existingGroups = groupIds.Any()
				? await _timelineService.GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.Group, groupIds, cancellationToken).ConfigureAwait(false)
				: new Dictionary<string, Change>();

			FillCreatesAndUpdates(
				changes,
				existingGroups,
				entityType: EntityTypes.Group,
				resources: activityUpdates.Groups,
				getSourceId: r => r.GroupId,
				create: g => LegacyEntityValueFactory.CreateGroup(g, existingFolders),
				createIfNew: _ => true
			);
		}

		//Create GroupLists.
		using (Profiler.Task("GroupListCreatesAndUpdates"))
		{
			var groupListIds = (activityUpdates.GroupLists?.Select(g => g.GroupListId) ?? [])
				.Union(activityUpdates.Activities?.Where(a => a.GroupListId != null).Select(a => a.GroupListId) ?? [])
				.Union(activityUpdates.DeletedGroupListIds ?? [])
				.Distinct()
				.ToArray();

			existingGroupLists = groupListIds.Any()
				? await _timelineService.GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.GroupList, groupListIds, cancellationToken).ConfigureAwait(false)
				: new Dictionary<string, Change>();

			FillCreatesAndUpdates(
				changes,
				existingGroupLists,
				entityType: EntityTypes.GroupList,
				resources: activityUpdates.GroupLists,
				getSourceId: r => r.GroupListId,
				create: r => LegacyEntityValueFactory.CreateGroupList(r, existingGroups),
				createIfNew: _ => true
			);
		}

		//Create Activities.
		using (Profiler.Task("ActivityCreatesAndUpdates"))
		{
			// Null means no cut-off; otherwise only new activities ending after this date are
			// created, while existing ones are still updated.
			var minActivityDate = _appSettings.GetSnapshot().MinActivityDate();
			var activityIds = (activityUpdates.Activities?.Select(a => a.ActivityId) ?? [])
				.Union(activityUpdates.DeletedActivityIds ?? [])
				.Distinct()
				.ToArray();

			existingActivities = activityIds.Any()
				? await _timelineService.GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.Activity, activityIds, cancellationToken).ConfigureAwait(false)
				: new Dictionary<string, Change>();

			// Activity names are not set when the timeline uses the Tag schema, compared by type
			// name.
			var setActivityNames =
				timeline.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name;

			FillCreatesAndUpdates(
				changes,
				existingActivities,
				entityType: EntityTypes.Activity,
				resources: activityUpdates.Activities,
				getSourceId: r => r.ActivityId,
				create: r => LegacyEntityValueFactory.CreateActivity(r, setActivityNames, existingGroups, existingGroupLists),
				createIfNew: a => !minActivityDate.HasValue || a.EndTime.DateTime > minActivityDate.Value
			);
		}

		//Create deletes.
		using (Profiler.Task("EntityDeletes"))
		{
			// Deletes run children before parents: activities, group lists, groups, then folders.
			// Each uses the lookup as filled above, so an entity created earlier in this batch can
			// also be deleted.
			FillDeletes(changes, activityUpdates.DeletedActivityIds, existingActivities);
			FillDeletes(changes, activityUpdates.DeletedGroupListIds, existingGroupLists);
			FillDeletes(changes, activityUpdates.DeletedGroupIds, existingGroups);
			FillDeletes(changes, activityUpdates.DeletedFolderIds, existingFolders);
		}

		return changes;
	}

	private void AssertNoDuplicates(ActivityUpdatesResource activityUpdates)
	{
		if (activityUpdates.Activities is not null)
			AssertNoDuplicates("Activities", activityUpdates.Activities.Select(a => a.ActivityId));

		if (activityUpdates.GroupLists is not null)
			AssertNoDuplicates("GroupLists", activityUpdates.GroupLists.Select(gl => gl.GroupListId));

		if (activityUpdates.Groups is not null)
			AssertNoDuplicates("Groups", activityUpdates.Groups.Select(g => g.GroupId));

		if (activityUpdates.Folders is not null)
			AssertNoDuplicates("Folders", activityUpdates.Folders.Select(f => f.FolderId));
	}

	/// <summary>
	/// Walks the values once and throws on the first repeat; for example, IDs a, b, a fail at the
	/// second a, with the collection name in the message.
	/// </summary>
	public void AssertNoDuplicates<T>(string collectionName, IEnumerable<T> values)
	{
		var hash = new HashSet<T>();

		foreach (var value in values)
		{
			if (!hash.Add(value))
				throw new ArgumentException($"Duplicate key found in {collectionName}: {value}");
		}
	}

	/// <summary>
	/// For each resource, skip it if its entity is already deleted, if it is new and createIfNew
	/// rejects it, or if create returns null. Otherwise emit a create with a fresh entity ID, or an
	/// update of the existing change.
	/// </summary>
	private void FillCreatesAndUpdates<TResource>(
		LegacyTimelineChanges changes,
		Dictionary<string, Change> existingChanges,
		string entityType,
		IEnumerable<TResource> resources,
		Func<TResource, string> getSourceId,
		Func<TResource, EntityValues> create,
		Func<TResource, bool> createIfNew)
	{
		using var task = Profiler.Task();
		foreach (var resource in resources ?? Enumerable.Empty<TResource>())
		{
			var sourceId = getSourceId(resource);
			var existing = existingChanges.GetValueOrDefault(sourceId);

			//Skip if entity was already deleted.
			if (existing?.ChangeType == ChangeType.Delete)
				continue;

			if (existing is null && !createIfNew(resource))
				continue;

			var values = create(resource);

			Change newChange = null;
			if (values != null)
			{
				// The ID is computed without committing it; SetNextChangeId commits only when a
				// change results, so a null from CreateUpdate leaves the sequence untouched.
				var nextChangeId = changes.LastChangeId.Next();
				newChange = existing == null ? Change.CreateNew(nextChangeId, entityType, changes.CreateNextEntityId(), values, changeBy: null) :
					existing.CreateUpdate(nextChangeId, values, changeBy: null);

				if (newChange != null)
					changes.SetNextChangeId(nextChangeId);
			}

			if (newChange != null)
			{
				changes.Changes.Add(newChange);
				// Add throws if this entity ID is already mapped in the batch.
				changes.SourceIdMap.Add(newChange.EntityId, sourceId);
				// Writing the new change back lets later kinds in CreateChangesAsync see it as
				// their parent and lets FillDeletes target it.
				existingChanges[sourceId] = newChange;
			}
		}
	}

	private void FillDeletes(LegacyTimelineChanges changes, string[] deletedSourceIds, Dictionary<string, Change> existingEntities)
	{
		if (deletedSourceIds is not null)
		{
			// Source IDs with no stored change, or whose change is already a delete, are skipped.
			deletedSourceIds
				.Select(id => new { Existing = existingEntities.GetValueOrDefault(id), SourceId = id })
				.Where(x => x.Existing is not null && x.Existing.ChangeType != ChangeType.Delete)
				.Each(x =>
				{
					changes.Changes.Add(x.Existing.CreateDelete(changes.CreateNextChangeId(), changeBy: null));
					// The indexer is used rather than Add because an update earlier in the batch
					// may already have mapped this entity.
					changes.SourceIdMap[x.Existing.EntityId] = x.SourceId;
				});
		}
	}
}

/// <summary>
/// Accumulates one batch of changes; its counters start from the timeline's current values and only
/// move forward.
/// </summary>
public class LegacyTimelineChanges
{
	public List<Change> Changes { get; }
	public Dictionary<int, string> SourceIdMap { get; }

	public RandomSequence LastChangeId { get; private set; }
	public int LastEntityId { get; private set; }

	public LegacyTimelineChanges(Timeline timeline)
	{
		Changes = new();
		SourceIdMap = new();
		// A timeline without changes yet starts from sequence 0, so its first change is 1.
		LastChangeId = timeline.GetLastChangeId() ?? RandomSequence.Zero;
		// New entity IDs continue from the public change log's entity ID, one per
		// CreateNextEntityId call.
		LastEntityId = timeline.PublicChangeLog.EntityId;
	}

	public RandomSequence CreateNextChangeId()
	{
		SetNextChangeId(LastChangeId.Next());
		return LastChangeId;
	}
	
	public void SetNextChangeId(RandomSequence nextChangeId)
	{
		// Enforces contiguous sequences: if the last ID has sequence 5, the next must be 6;
		// otherwise it throws and LastChangeId stays unchanged. A null last ID counts as 0.
		var expectedSequence = (LastChangeId?.Sequence ?? 0) + 1;

		if (nextChangeId?.Sequence != expectedSequence)
			throw new InvalidOperationException($"Invalid next change ID sequence. Expected {expectedSequence}, but was {nextChangeId?.Sequence}");

		LastChangeId = nextChangeId;
	}

	public int CreateNextEntityId()
	{
		LastEntityId++;
		return LastEntityId;
	}
}
