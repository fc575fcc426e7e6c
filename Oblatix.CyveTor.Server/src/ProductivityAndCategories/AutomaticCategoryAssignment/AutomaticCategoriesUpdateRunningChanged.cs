/*
 * Carries a flag for whether automatic category updating is running.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

public record AutomaticCategoriesUpdateRunningChanged(bool IsRunning);
