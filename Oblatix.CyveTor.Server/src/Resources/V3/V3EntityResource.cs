/*
 * Builds the entity payloads for activities, folders, groups and group lists. Each factory sets
 * `EntityId` and an `EntityType` constant from `Schema.EntityTypes`. The non-delete factories fill
 * `Values` through a translator: `ActivityReportEntityTranslator`, `ReportEntityTranslator` or
 * `ExternalSourceEntityTranslator`, depending on where the data comes from. The delete factories
 * leave `Values` null, so a deleted entity is marked only by its type and id with no values
 * attached.
 */
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3EntityResource
{
    /// <summary>
    /// Set by every factory to one of the `Schema.EntityTypes` constants.
    /// </summary>
    public string? EntityType { get; set; }
    public int EntityId { get; set; }
    /// <summary>
    /// Null only for the resources built by the delete factories.
    /// </summary>
    public EntityValues? Values { get; set; }

    /// <summary>
    /// Reads the id directly from the report activity and passes the whole activity to the
    /// translator.
    /// </summary>
    public static V3EntityResource CreateReportActivityEntityResource(ActivityReportActivity activity)
    {
        return new()
        {
            EntityId = activity.ActivityId,
            EntityType = Schema.EntityTypes.Activity,
            Values = ActivityReportEntityTranslator.CreateActivityValues(activity)
        };
    }

    /// <summary>
    /// The external-source activity does not supply the id here, so the caller passes `activityId`.
    /// `groupId` goes only to the translator and becomes part of the values.
    /// </summary>
    public static V3EntityResource CreateReportActivityEntityResource(ExternalSourceActivity activity, int activityId, int groupId)
    {
        return new()
        {
            EntityId = activityId,
            EntityType = Schema.EntityTypes.Activity,
            Values = ExternalSourceEntityTranslator.CreateActivityValues(activity, groupId)
        };
    }

    /// <summary>
    /// Values stay null, matching the other delete factories.
    /// </summary>
    public static V3EntityResource CreateDeletedReportActivityEntityResource(int activityId)
    {
        return new()
        {
            EntityId = activityId,
            EntityType = Schema.EntityTypes.Activity
        };
    }

    public static V3EntityResource CreateReportFolderEntityResource(ReportFolder reportFolder)
    {
        return new()
        {
            EntityId = reportFolder.FolderId,
            EntityType = Schema.EntityTypes.Folder,
            Values = ReportEntityTranslator.CreateFolderValues(reportFolder)
        };
    }

    public static V3EntityResource CreateDeletedFolderEntityResource(int folderId)
    {
        return new()
        {
            EntityId = folderId,
            EntityType = Schema.EntityTypes.Folder
        };
    }

    public static V3EntityResource CreateReportGroupEntityResource(ReportGroup reportGroup)
    {
        return new()
        {
            EntityId = reportGroup.GroupId,
            EntityType = Schema.EntityTypes.Group,
            Values = ReportEntityTranslator.CreateGroupValues(reportGroup)
        };
    }

    /// <summary>
    /// As with external activities, the caller supplies the group id and the translator receives
    /// only the external group.
    /// </summary>
    public static V3EntityResource CreateReportGroupEntityResource(ExternalSourceGroup group, int groupId)
    {
        return new()
        {
            EntityId = groupId,
            EntityType = Schema.EntityTypes.Group,
            Values = ExternalSourceEntityTranslator.CreateGroupValues(group)
        };
    }

    public static V3EntityResource CreateDeletedReportGroupEntityResource(int reportGroupId)
    {
        return new()
        {
            EntityId = reportGroupId,
            EntityType = Schema.EntityTypes.Group
        };
    }

    public static V3EntityResource CreateReportGroupListEntityResource(ReportGroupList reportGroupList)
    {
        return new()
        {
            EntityId = reportGroupList.GroupListId,
            EntityType = Schema.EntityTypes.GroupList,
            Values = ReportEntityTranslator.CreateGroupListValues(reportGroupList)
        };
    }

    /// <summary>
    /// The parameter name starts with a capital letter but is used like an ordinary local id.
    /// </summary>
    public static V3EntityResource CreateDeletedReportGroupListEntityResource(int ReportGroupListId)
    {
        return new()
        {
            EntityId = ReportGroupListId,
            EntityType = Schema.EntityTypes.GroupList
        };
    }
}
