namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// Who an assignment is for when it is not for everyone.
/// </summary>
public enum AssigneeType
{
    User = 1,
    Team = 2,
}
