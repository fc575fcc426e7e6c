namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// A category as reports and settings show it. IsDefault marks built-in and automatic categories,
/// which can't be edited.
/// </summary>
public record Category(int Id, string Name, string Color, bool IsDefault = false);
