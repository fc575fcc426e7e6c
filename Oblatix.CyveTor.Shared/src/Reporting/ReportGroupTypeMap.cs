namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// Maps report group types to the schema name of the timelines they are read from, and back.
/// </summary>
public static class ReportGroupTypeMap
{
    public const string ApplicationsSchema = "CyveTor/Applications";
    public const string DocumentsSchema = "CyveTor/Documents";
    public const string TagsSchema = "CyveTor/Tags";
    public const string ComputerUsageSchema = "CyveTor/ComputerUsage";
    public const string CategoriesSchema = "CyveTor/Categories";

    public static string GetSchemaName(ReportGroupType groupType) => groupType switch
    {
        ReportGroupType.Application or ReportGroupType.Application0000Shift => ApplicationsSchema,
        ReportGroupType.Document or ReportGroupType.Document0000Shift or ReportGroupType.Web or ReportGroupType.File => DocumentsSchema,
        ReportGroupType.Tag or ReportGroupType.Tags or ReportGroupType.TagCombination or ReportGroupType.Project or ReportGroupType.TimeCategory => TagsSchema,
        ReportGroupType.ComputerUsage or ReportGroupType.ActiveComputerUsage => ComputerUsageSchema,
        ReportGroupType.Category => CategoriesSchema,
        _ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, "The group type has no timeline schema.")
    };

    /// <summary>
    /// The main group type of a timeline schema. "CyveTor/Documents" stands for documents; callers
    /// that need web and file groups ask for them by type.
    /// </summary>
    public static ReportGroupType GetGroupType(string schemaName) => schemaName switch
    {
        ApplicationsSchema => ReportGroupType.Application,
        DocumentsSchema => ReportGroupType.Document,
        TagsSchema => ReportGroupType.Tag,
        ComputerUsageSchema => ReportGroupType.ComputerUsage,
        CategoriesSchema => ReportGroupType.Category,
        _ => throw new ArgumentOutOfRangeException(nameof(schemaName), schemaName, "The schema has no report group type.")
    };
}
