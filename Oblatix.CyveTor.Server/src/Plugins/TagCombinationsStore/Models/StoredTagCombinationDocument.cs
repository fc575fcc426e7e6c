namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

/// <summary>
/// The shape written to JSON, kept apart from the in-memory model; the conversions copy fields one
/// for one.
/// </summary>
public record StoredTagCombinationDocument(IReadOnlyList<string> Tags, string? Notes, string? CustomData)
{
    public static StoredTagCombinationDocument ToDocument(StoredTagCombination storedTagCombination)
    {
        return new StoredTagCombinationDocument(storedTagCombination.Tags, storedTagCombination.Notes, storedTagCombination.CustomData);
    }

    public StoredTagCombination FromDocument()
    {
        return new StoredTagCombination(Tags, Notes, CustomData);
    }
}
