/*
 * Builds EntityValues for legacy folder, group, group list and activity resources. Legacy ids are
 * translated into entity ids through the supplied Change dictionaries. Those dictionary indexers
 * throw KeyNotFoundException when a referenced id is missing. Group and activity values start from
 * the pairs parsed out of their text data, and fixed fields are appended after them.
 */
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(new("name", folder.DisplayName), new("color", folder.Color), new("key", folder.DisplayKey));
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // The parsed pairs are materialized once, so the All check and the later Append calls do
        // not parse the XML again.
        IEnumerable<KeyValuePair<string, object?>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // The display name is added only when the text data has no "name" pair with a non-null
        // value.
        if (values.All((a) => a.Key != "name" || a.Value == null))
        {
            values = values.Append(new("name", group.DisplayName));
        }

        values = values
            .Append(new("color", group.Color))
            .Append(new("skipColor", group.SkipColor))
            .Append(new("icon16", group.Icon16))
            .Append(new("icon32", group.Icon32))
            .Append(new("folderId", group.FolderId == null ? null : folders[group.FolderId].EntityId))
            .Append(new("key", group.DisplayKey))
            .ToArray();

        return EntityValues.CreateNonNullValues(values.ToArray());
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray()));
    }

    /// <summary>
    /// Returns null when ActivityTimeInterval.CreateValidOrNull rejects the start and end times,
    /// and the activity gets no values.
    /// </summary>
    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            return null;
        }

        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new("name", setName ? activity.DisplayName : null))
            .Append(new("groupId", activity.GroupId == null ? null : groups[activity.GroupId].EntityId))
            .Append(new("groupListId", activity.GroupListId == null ? null : groupLists[activity.GroupListId].EntityId))
            .Append(new("isActive", activity.IsActive))
            .Append(timeInterval.CreateFieldValue())
            .ToArray();

        return EntityValues.CreateNonNullValues(values);
    }
}
