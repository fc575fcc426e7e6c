using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

public record Assignment(AssignmentKey Key, AssignmentValue Value);
