/*
 * Converts between the stored tag-combination set and its document form. Each combination is
 * mapped through StoredTagCombinationDocument, and CustomData and ETag are copied unchanged in
 * both directions.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

public record StoredTagCombinations(IReadOnlyList<StoredTagCombination> TagCombinations, string CustomData, string ETag);

public record StoredTagCombinationsDocument(IReadOnlyList<StoredTagCombinationDocument> TagCombinations, string CustomData, string ETag)
{
    /// <summary>
    /// NotNullIfNotNull tells nullable analysis that a non-null input yields a non-null document,
    /// so callers need no null check.
    /// </summary>
    [return: NotNullIfNotNull(nameof(storedTagCombinations))]
    public static StoredTagCombinationsDocument? ToDocument(StoredTagCombinations? storedTagCombinations) =>
        storedTagCombinations is null
            ? null
            : new StoredTagCombinationsDocument(
                storedTagCombinations.TagCombinations.Select(StoredTagCombinationDocument.ToDocument).ToArray(),
                storedTagCombinations.CustomData,
                storedTagCombinations.ETag);

    [return: NotNullIfNotNull(nameof(storedTagCombinationsDocument))]
    public static StoredTagCombinations? FromDocument(StoredTagCombinationsDocument? storedTagCombinationsDocument) =>
        storedTagCombinationsDocument is null
            ? null
            : new StoredTagCombinations(
                storedTagCombinationsDocument.TagCombinations.Select(x => x.FromDocument()).ToArray(),
                storedTagCombinationsDocument.CustomData,
                storedTagCombinationsDocument.ETag);
}
