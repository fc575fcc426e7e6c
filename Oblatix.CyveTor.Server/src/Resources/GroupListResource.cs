/*
 * Builds a group list resource by looking up each member id in the supplied group dictionary. It
 * exposes the groups' ids and a display key derived from the groups' keys.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.Resources;

public class GroupListResource
{
    public string? GroupListId { get; set; }
    public string? DisplayKey { get; set; }
    public string? Color { get; set; }
    public string[] GroupIds { get; set; }

    public static GroupListResource? Create(ReportGroupList? groupList, IDictionary<int, ReportGroup> groups)
    {
        // This query is lazy and runs only when GroupIds is built; every id must be a key in
        // groups, or enumeration throws KeyNotFoundException.
        var reportGroups = groupList?.GroupIds.Select(id => groups[id]);
        return groupList is not null ? new GroupListResource
        {
            GroupListId = groupList.SourceId ?? groupList.GroupListId.ToString(),
            DisplayKey = TagUtil.GetDisplayKey(groupList.GroupIds.Select(id => groups[id].Key)),
            Color = groupList.Color,
            GroupIds = reportGroups!.Select(g => g.SourceId ?? g.GroupId.ToString()).ToArray()
        } : null;
    }
}
