namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The group an assignment is for: its type and its report group key (for example an application
/// key or a web site host).
/// </summary>
public record AssignmentGroup(AssignmentGroupType GroupType, string GroupKey);
