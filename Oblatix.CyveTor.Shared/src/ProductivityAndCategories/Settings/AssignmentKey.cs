namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Identifies one assignment: the group, and the assignee (null for everyone).
/// </summary>
public record AssignmentKey(Assignee? Assignee, AssignmentGroup Group);
