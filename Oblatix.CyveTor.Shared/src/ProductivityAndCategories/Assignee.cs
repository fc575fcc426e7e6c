namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// A user or team an assignment applies to. Assignments with no assignee apply to everyone.
/// </summary>
public record Assignee(AssigneeType Type, int Id);
