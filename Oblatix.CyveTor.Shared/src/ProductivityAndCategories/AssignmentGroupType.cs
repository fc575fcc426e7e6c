namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The kind of group an assignment applies to.
/// </summary>
public enum AssignmentGroupType
{
    Application = 1,
    WebSite = 2,
    Users = 3,
    Teams = 4,
}
