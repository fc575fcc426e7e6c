/*
 * Immutable tag combination with optional notes and custom data.
 */
namespace Oblatix.CyveTor.Server.Plugins.TagSources;

public record TagCombination(
    IReadOnlyList<string> Tags,
    string? Notes,
    string? CustomData
);
