using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A group (e.g. an application or a tag) as a legacy (V2) device knows it.
/// </summary>
public partial class GroupResource
{
    public string GroupId { get; set; } = null!;
    public string? DisplayName { get; set; }
    public string? DisplayKey { get; set; }
    public string? Color { get; set; }
    public bool? SkipColor { get; set; }
    public string? Icon16 { get; set; }
    public string? Icon32 { get; set; }
    public string? FolderId { get; set; }
    public string? TextData { get; set; }

    /// <summary>
    /// The legacy form of a report group: ids are source ids where the entity has one, icons are
    /// base64, and the schema's other values go into TextData.
    /// </summary>
    public static GroupResource Create(string schemaName, ReportGroup group, Dictionary<int, ReportFolder> folders)
    {
        return new GroupResource
        {
            GroupId = group.SourceId ?? group.GroupId.ToString(),
            DisplayName = group.Name,
            DisplayKey = group.Key,
            Color = group.Color,
            SkipColor = group.SkipColor,
            Icon16 = group.Icon16 is { Length: > 0 } ? Convert.ToBase64String(group.Icon16) : null,
            Icon32 = group.Icon32 is { Length: > 0 } ? Convert.ToBase64String(group.Icon32) : null,
            FolderId = group.FolderId is { } folderId ? folders.GetValueOrDefault(folderId)?.SourceId ?? folderId.ToString() : null,
            TextData = LegacyEntityTextDataHelper.GetTextDataFromGroup(schemaName, EntityTypes.Group, ActivityResource.ToExpando(group.Other)),
        };
    }
}
