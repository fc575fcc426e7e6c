/*
 * Builds change-log EntityValues for legacy folder, group, group list and activity resources.
 * Group and activity values start from the pairs decoded from their XML text data, and resource
 * fields are then appended. References to other resources are replaced by the EntityId of the
 * Change stored under that resource id in the passed dictionaries. Those dictionaries must
 * therefore already hold every referenced folder, group and group list.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.LegacyTimelines
{
    public static class LegacyEntityValueFactory
    {
        public static EntityValues CreateFolder(FolderResource folder)
        {
            return EntityValues.CreateNonNullValues(
                KeyValuePair.Create<string, dynamic>("name", folder.DisplayName),
                KeyValuePair.Create<string, dynamic>("color", folder.Color),
                KeyValuePair.Create<string, dynamic>("key", folder.DisplayKey)
            );
        }

        public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
        {
            // ToArray parses the text data once, although the list is enumerated both by the name
            // check and by the final ToArray.
            IEnumerable<KeyValuePair<string, dynamic>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
            // The display name is added only when the text data carries no non-null name, so a
            // name from the text data wins.
            if (values.All(kv => kv.Key != "name" || kv.Value == null))
                values = values.Append(KeyValuePair.Create<string, dynamic>("name", group.DisplayName));

            // A null FolderId gives a null folderId; a FolderId missing from folders makes the
            // indexer throw KeyNotFoundException.
            values = values
                .Append(KeyValuePair.Create<string, dynamic>("color", group.Color))
                .Append(KeyValuePair.Create<string, dynamic>("skipColor", group.SkipColor))
                .Append(KeyValuePair.Create<string, dynamic>("icon16", group.Icon16))
                .Append(KeyValuePair.Create<string, dynamic>("icon32", group.Icon32))
                .Append(KeyValuePair.Create<string, dynamic>("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : (int?)null))
                .Append(KeyValuePair.Create<string, dynamic>("key", group.DisplayKey))
            ;

            return EntityValues.CreateNonNullValues(values.ToArray());
        }

        public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
        {
            // Each group id is mapped to its change's EntityId in list order; an id missing from
            // groups throws KeyNotFoundException.
            return EntityValues.CreateNonNullValues(
                KeyValuePair.Create<string, dynamic>("color", groupList.Color),
                KeyValuePair.Create<string, dynamic>("groupIds", groupList.GroupIds.Select(id => groups[id].EntityId).ToArray())
            );
        }

        public static EntityValues CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
        {
            var interval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
            // When CreateValidOrNull gives no interval for the start and end times, the activity
            // yields null instead of EntityValues, and callers must handle that.
            if (interval == null)
                return null;

            // When setName is false, a null name is appended, and the interval's field value is
            // always the last entry.
            return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(KeyValuePair.Create<string, dynamic>("name", setName ? activity.DisplayName : null))
                .Append(KeyValuePair.Create<string, dynamic>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : (int?)null))
                .Append(KeyValuePair.Create<string, dynamic>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : (int?)null))
                .Append(KeyValuePair.Create<string, dynamic>("isActive", activity.IsActive))
                .Append(interval.CreateFieldValue())
                .ToArray());
        }
    }
}
