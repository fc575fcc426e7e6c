namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The known change log schemas. Group and GroupList are base schemas (named as the legacy clients
/// name their generic timeline types); the others inherit from Group (Tag and AutoTag from
/// GroupList).
/// </summary>
public static class ChangeLogSchemas
{
    private static readonly Version V1 = new(1, 0, 0, 0);

    public static readonly ChangeLogSchema Group = new(
        new ChangeLogSchemaType("CyveTor/Generic/Group", V1),
        [EntityTypes.Folder, EntityTypes.Group, EntityTypes.Activity]);

    public static readonly ChangeLogSchema GroupList = new(
        new ChangeLogSchemaType("CyveTor/Generic/GroupList", V1),
        [EntityTypes.Folder, EntityTypes.Group, EntityTypes.GroupList, EntityTypes.Activity]);

    public static readonly ChangeLogSchema Application = Group.CreateInherited("CyveTor/Applications", V1);
    public static readonly ChangeLogSchema Document = Group.CreateInherited("CyveTor/Documents", V1);
    public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited("CyveTor/ComputerUsage", V1);
    public static readonly ChangeLogSchema Tag = GroupList.CreateInherited("CyveTor/Tags", V1);
    public static readonly ChangeLogSchema AutoTag = GroupList.CreateInherited("CyveTor/AutoTags", V1);

    public static readonly ChangeLogSchema[] All = [Group, GroupList, Application, Document, ComputerUsage, Tag, AutoTag];

    private static readonly Dictionary<string, string> DisplayNames = new()
    {
        { Application.Type.Name, "Applications" },
        { Document.Type.Name, "Documents" },
        { ComputerUsage.Type.Name, "Computer usage" },
        { Tag.Type.Name, "Tags" },
        { AutoTag.Type.Name, "Auto tags" },
    };

    /// <summary>
    /// The display name of a known schema, e.g. "Tags"; null for any other name.
    /// </summary>
    public static string? GetDisplayName(string? schemaName)
    {
        return schemaName == null ? null : DisplayNames.GetValueOrDefault(schemaName);
    }
}
