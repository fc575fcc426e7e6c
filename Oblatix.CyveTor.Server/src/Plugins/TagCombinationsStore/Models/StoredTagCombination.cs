/*
 * Immutable record holding one tag combination: its tags plus optional notes and custom data.
 */
namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

public record StoredTagCombination(IReadOnlyList<string> Tags, string? Notes, string? CustomData);
