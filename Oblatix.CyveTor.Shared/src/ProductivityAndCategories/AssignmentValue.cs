namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// What is assigned to a group: a productivity type and a category, each optional. Values set by
/// an administrator are manual; values from the automatic category service are automatic and never
/// replace manual ones.
/// </summary>
public record AssignmentValue(
    ProductivityType? ProductivityType,
    int? CategoryId,
    bool IsProductivityTypeManual = false,
    bool IsCategoryManual = false)
{
    public static readonly AssignmentValue Empty = new(null, null);

    /// <summary>
    /// The category when an administrator set it, else null. Setting it sets the category as a
    /// manual one; setting null clears the category.
    /// </summary>
    public int? ManualCategoryId
    {
        get => IsCategoryManual ? CategoryId : null;
        init
        {
            CategoryId = value;
            IsCategoryManual = value != null;
        }
    }

    public static AssignmentValue CreateManual(ProductivityType? productivityType, int? categoryId) =>
        new(productivityType, categoryId, productivityType != null, categoryId != null);

    public static AssignmentValue CreateAutomatic(ProductivityType? productivityType, int? categoryId) =>
        new(productivityType, categoryId);

    /// <summary>
    /// Sets the given values as manual ones; a null argument keeps the current value.
    /// </summary>
    public AssignmentValue UpdateManual(ProductivityType? productivityType, int? categoryId) =>
        new(productivityType ?? ProductivityType,
            categoryId ?? CategoryId,
            productivityType != null || IsProductivityTypeManual,
            categoryId != null || IsCategoryManual);

    /// <summary>
    /// Combines this value with a later, more specific one (everyone, then team, then user): each
    /// part the later value sets wins, and the parts it leaves empty keep this value's.
    /// </summary>
    public AssignmentValue Merge(AssignmentValue other) =>
        new(other.ProductivityType ?? ProductivityType,
            other.CategoryId ?? CategoryId,
            other.ProductivityType != null ? other.IsProductivityTypeManual : IsProductivityTypeManual,
            other.CategoryId != null ? other.IsCategoryManual : IsCategoryManual);
}
