namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// A category received from the automatic category service, as kept in the settings.
/// ProductivityType holds the service's name for it (see ProductivityTypeExtensions).
/// </summary>
public record AutomaticCategorySetting(int Id, string Name, string? TranslationKey, string ProductivityType, string Color);
