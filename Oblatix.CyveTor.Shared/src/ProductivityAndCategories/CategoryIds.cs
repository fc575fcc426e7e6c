namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// Built-in category ids. Custom categories start at 1001.
/// </summary>
public static class CategoryIds
{
    /// <summary>Time in this category is left out of category reports.</summary>
    public const int Ignore = 1;
}
