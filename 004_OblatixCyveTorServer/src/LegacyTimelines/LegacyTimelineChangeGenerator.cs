/*
 * Turns one batch of legacy activity updates into new, update and delete Change records for a
 * single timeline. CreateChangesAsync first rejects repeated ids within each update list. It then
 * handles folders, groups, group lists and activities in that order: it loads their stored changes
 * by source id and appends creates or updates through FillCreatesAndUpdates. Each lookup
 * dictionary also receives the changes just made, so later stages can resolve parents created
 * earlier in the same batch. Deletes are appended last, and every change id and entity id is drawn
 * from one shared LegacyTimelineChanges, so the call order fixes the id sequence.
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
    /// <summary>
    /// Queried once per entity type for the changes already stored under the given source ids.
    /// </summary>
    private readonly ITimelineService _timelineService;
    /// <summary>
    /// Read on each call through GetSnapshot, so a changed minimum activity date applies to the
    /// next batch.
    /// </summary>
    private readonly GlobalAppSettings _appSettings;

    public LegacyTimelineChangeGenerator(
        ITimelineService timelineService,
        GlobalAppSettings appSettings)
    {
        _timelineService = timelineService;
        _appSettings = appSettings;
    }

    public async Task<LegacyTimelineChanges> CreateChangesAsync(
        Timeline timeline,
        ActivityUpdatesResource activityUpdates,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task(nameof(CreateChangesAsync)))
        {
            // Checks only for repeats inside Activities, GroupLists, Groups and Folders; the
            // deleted-id arrays are not checked.
            AssertNoDuplicates(activityUpdates);

            var changes = new LegacyTimelineChanges(timeline);

            Dictionary<string, Change> existingFolders;
            Dictionary<string, Change> existingGroups;
            Dictionary<string, Change> existingGroupLists;
            Dictionary<string, Change> existingActivities;

            using (Profiler.Task("FolderCreatesAndUpdates"))
            {
                // Folder ids referenced by groups are included so CreateGroup can resolve a folder
                // that is not in this batch. Deleted ids are included so FillDeletes finds their
                // stored changes.
                var folderIds = (activityUpdates.Folders?.Select(a => a.FolderId) ?? [])
                .Union(activityUpdates.Groups?.Where(a => a.FolderId is not null).Select(a => a.FolderId) ?? [])
                .Union(activityUpdates.DeletedFolderIds ?? [])
                .Distinct()
                .ToArray();

                // With no ids the service is not called, and the empty dictionary makes every
                // incoming folder a create.
                existingFolders = folderIds.Any()
                    ? await _timelineService
                        .GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.Folder, folderIds, cancellationToken)
                        .ConfigureAwait(false)
                    : new();

                FillCreatesAndUpdates(
                    changes,
                    existingFolders,
                    EntityTypes.Folder,
                    activityUpdates.Folders,
                    a => a.FolderId,
                    a => LegacyEntityValueFactory.CreateFolder(a),
                    a => true);
            }

            using (Profiler.Task("GroupCreatesAndUpdates"))
            {
                var groupIds = (activityUpdates.Groups?.Select(a => a.GroupId) ?? [])
                .Union(activityUpdates.GroupLists?.SelectMany(a => a.GroupIds) ?? [])
                .Union(activityUpdates.Activities?.Where(a => a.GroupId is not null).Select(a => a.GroupId) ?? [])
                .Union(activityUpdates.DeletedGroupIds ?? [])
                .Distinct()
                .ToArray();

                existingGroups = groupIds.Any()
                    ? await _timelineService
                        .GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.Group, groupIds, cancellationToken)
                        .ConfigureAwait(false)
                    : new();

                FillCreatesAndUpdates(
                    changes,
                    existingGroups,
                    EntityTypes.Group,
                    activityUpdates.Groups,
                    a => a.GroupId,
                    a => LegacyEntityValueFactory.CreateGroup(a, existingFolders),
                    a => true);
            }

            using (Profiler.Task("GroupListCreatesAndUpdates"))
            {
                var groupListIds = (activityUpdates.GroupLists?.Select(a => a.GroupListId) ?? [])
                .Union(activityUpdates.Activities?.Where(a => a.GroupListId is not null).Select(a => a.GroupListId) ?? [])
                .Union(activityUpdates.DeletedGroupListIds ?? [])
                .Distinct()
                .ToArray();

                existingGroupLists = groupListIds.Any()
                    ? await _timelineService
                        .GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.GroupList, groupListIds, cancellationToken)
                        .ConfigureAwait(false)
                    : new();

                FillCreatesAndUpdates(
                    changes,
                    existingGroupLists,
                    EntityTypes.GroupList,
                    activityUpdates.GroupLists,
                    a => a.GroupListId,
                    a => LegacyEntityValueFactory.CreateGroupList(a, existingGroups),
                    a => true);
            }

            using (Profiler.Task("ActivityCreatesAndUpdates"))
            {
                // A null result means no cutoff, which the include condition below checks for.
                var minActivityDate = _appSettings.GetSnapshot().MinActivityDate();

                var activityIds = (activityUpdates.Activities?.Select(a => a.ActivityId) ?? [])
                .Union(activityUpdates.DeletedActivityIds ?? [])
                .Distinct()
                .ToArray();

                existingActivities = activityIds.Any()
                    ? await _timelineService
                        .GetChangesBySourceIdsAsync(timeline.TimelineKey, EntityTypes.Activity, activityIds, cancellationToken)
                        .ConfigureAwait(false)
                    : new();

                // Activity names are filled in for every schema except the Tag schema, compared by
                // type name.
                var setActivityNames = timeline.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name;

                FillCreatesAndUpdates(
                    changes,
                    existingActivities,
                    EntityTypes.Activity,
                    activityUpdates.Activities,
                    a => a.ActivityId,
                    a => LegacyEntityValueFactory.CreateActivity(a, setActivityNames, existingGroups, existingGroupLists),
                    a => minActivityDate == null || a.EndTime.DateTime > minActivityDate);
            }

            using (Profiler.Task("EntityDeletes"))
            {
                // Deletes run children first (activities, group lists, groups, folders). An entity
                // created earlier in this batch is already in its dictionary, so it can be created
                // and deleted in one call.
                FillDeletes(changes, activityUpdates.DeletedActivityIds, existingActivities);
                FillDeletes(changes, activityUpdates.DeletedGroupListIds, existingGroupLists);
                FillDeletes(changes, activityUpdates.DeletedGroupIds, existingGroups);
                FillDeletes(changes, activityUpdates.DeletedFolderIds, existingFolders);
            }

            return changes;
        }
    }

    private void AssertNoDuplicates(ActivityUpdatesResource a)
    {
        if (a.Activities != null)
        {
            AssertNoDuplicates("Activities", a.Activities.Select(c => c.ActivityId));
        }

        if (a.GroupLists != null)
        {
            AssertNoDuplicates("GroupLists", a.GroupLists.Select(d => d.GroupListId));
        }

        if (a.Groups != null)
        {
            AssertNoDuplicates("Groups", a.Groups.Select(e => e.GroupId));
        }

        if (a.Folders != null)
        {
            AssertNoDuplicates("Folders", a.Folders.Select(f => f.FolderId));
        }
    }

    /// <summary>
    /// Throws ArgumentException at the first value already seen, using the default equality of T. A
    /// single null key counts as one value.
    /// </summary>
    public void AssertNoDuplicates<T>(string collectionName, IEnumerable<T> values)
    {
        var seen = new HashSet<T>();
        foreach (var value in values)
        {
            if (!seen.Add(value))
            {
                throw new ArgumentException($"Duplicate key found in {collectionName}: {value}");
            }
        }
    }

    /// <summary>
    /// For each source item, this method looks up the stored change by key and builds entity
    /// values. It appends a create or update, records entity id to source id, and overwrites the
    /// dictionary entry so later lookups see the newest change.
    /// </summary>
    private void FillCreatesAndUpdates<TResource>(
        LegacyTimelineChanges changes,
        Dictionary<string, Change> existing,
        string entityType,
        IEnumerable<TResource> source,
        Func<TResource, string> keySelector,
        Func<TResource, EntityValues> entityValuesSelector,
        Func<TResource, bool> includeCondition)
    {
        using (Profiler.Task(nameof(FillCreatesAndUpdates)))
        {
            foreach (var entity in source ?? Enumerable.Empty<TResource>())
            {
                var sourceId = keySelector(entity);
                var existingEntity = existing.GetValueOrDefault(sourceId);

                // An entity whose latest change is a delete is silently ignored rather than
                // recreated or updated.
                if (existingEntity?.ChangeType == ChangeType.Delete)
                {
                    continue;
                }

                // includeCondition applies only to entities with no stored change.
                if (existingEntity is null && !includeCondition(entity))
                {
                    continue;
                }

                var entityValues = entityValuesSelector(entity);

                Change? change = null;
                if (entityValues is not null)
                {
                    // The next id is only peeked here. It is committed below only if a change
                    // results, so a null update leaves no gap in the sequence.
                    var nextChangeId = changes.LastChangeId.Next();

                    change = existingEntity is null
                        ? Change.CreateNew(nextChangeId, entityType, changes.CreateNextEntityId(), entityValues)
                        : existingEntity.CreateUpdate(nextChangeId, entityValues);

                    if (change is not null)
                    {
                        changes.SetNextChangeId(nextChangeId);
                    }
                }

                if (change is not null)
                {
                    changes.Changes.Add(change);
                    // Dictionary.Add throws if this entity id is already mapped in the batch.
                    changes.SourceIdMap.Add(change.EntityId, sourceId);

                    // Replacing the entry lets child stages resolve this entity, and a later
                    // delete in FillDeletes acts on this latest change.
                    existing[sourceId] = change;
                }
            }
        }
    }

    private void FillDeletes(
        LegacyTimelineChanges changes,
        string[]? deletedIds,
        Dictionary<string, Change> existingEntities)
    {
        // Ids with no known change, or whose latest change is already a delete, are dropped
        // without error.
        deletedIds?
            .Select(e => (Existing: existingEntities.GetValueOrDefault(e), SourceId: e))
            .Where(f => f.Existing is not null && f.Existing.ChangeType != ChangeType.Delete)
            .Each(g =>
            {
                // CreateNextChangeId commits the id immediately, because a delete always produces
                // a change.
                changes.Changes.Add(g.Existing!.CreateDelete(changes.CreateNextChangeId()));
                // An indexer is used instead of Add, because the entity may already be mapped by a
                // create or update in this batch.
                changes.SourceIdMap[g.Existing.EntityId] = g.SourceId;
            });
    }
}
