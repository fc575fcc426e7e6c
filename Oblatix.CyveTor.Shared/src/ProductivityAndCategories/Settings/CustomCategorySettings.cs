namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A category an administrator made, as kept in the settings.
/// </summary>
public record CustomCategorySettings(int Id, string Name, string Color);
