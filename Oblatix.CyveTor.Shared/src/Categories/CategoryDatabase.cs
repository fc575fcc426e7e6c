using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Shared.Categories;

/// <summary>
/// A group in a category (a server folder of groups): the timeline schema it is from and the hash
/// of its key.
/// </summary>
public record CategoryGroupKey(string SchemaName, string GroupKeyHash);

/// <summary>A category that groups applications, documents and tags for the category reports.</summary>
public record CategoryFolder
{
    public int CategoryId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Timestamp { get; init; }
}

/// <summary>One group of a category, with its report group type and key.</summary>
public record CategoryGroup
{
    public int Id { get; init; }
    public int CategoryId { get; init; }
    public string SchemaName { get; init; } = string.Empty;
    public string GroupKeyHash { get; init; } = string.Empty;
    public ReportGroupType GroupType { get; init; }
    public string Key { get; init; } = string.Empty;
    public string? Timestamp { get; init; }

    public CategoryGroupKey CategoryGroupKey => new(SchemaName, GroupKeyHash);
}

public interface ICategoryDatabase
{
    Task<CategoryFolder[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

    /// <summary>The groups of the category with the given name (none when there is no such category).</summary>
    Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken);

    /// <summary>The category groups with the given keys, in whichever category they are.</summary>
    Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken);
}

/// <summary>
/// The categories and their groups, as documents "Category" and "CategoryGroup".
/// </summary>
public class CategoryDatabase : ICategoryDatabase, IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public CategoryDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task<CategoryFolder[]> GetAllCategoriesAsync(CancellationToken cancellationToken) =>
        await _documentDatabase.GetAsync<CategoryFolder>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken)
    {
        var category = (await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(c => string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase));
        if (category == null)
            return [];

        return await _documentDatabase.GetAsync<CategoryGroup>(DocumentQuery.All.WithOwner(category.CategoryId.ToString()), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken)
    {
        if (keys.Length == 0)
            return [];
        return await _documentDatabase.GetAsync<CategoryGroup>(DocumentQuery.All.WithKeys(keys.Select(FormatKey).Distinct().ToArray()), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<CategoryFolder> SaveCategoryAsync(CategoryFolder category, CancellationToken cancellationToken) =>
        category.CategoryId == 0 ? _documentDatabase.CreateAsync(category, cancellationToken) : _documentDatabase.UpdateAsync(category, cancellationToken);

    public Task<CategoryGroup> SaveCategoryGroupAsync(CategoryGroup group, CancellationToken cancellationToken) =>
        group.Id == 0 ? _documentDatabase.CreateAsync(group, cancellationToken) : _documentDatabase.UpdateAsync(group, cancellationToken);

    private static string FormatKey(CategoryGroupKey key) => key.SchemaName + "|" + key.GroupKeyHash;

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<CategoryFolder>()
            .SetDocumentType("Category")
            .SetId(c => c.CategoryId, serialize: false)
            .SetComputedTimestamp(c => c.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(c => c.Timestamp)
            .SetUpdateDocumentMetadata((c, metadata) => c with { CategoryId = int.Parse(metadata.Id), Timestamp = metadata.Timestamp }));
        _documentDatabase.Configure(DocumentConfiguration.Create<CategoryGroup>()
            .SetDocumentType("CategoryGroup")
            .SetId(g => g.Id, serialize: false)
            .SetComputedOwner(g => g.CategoryId.ToString())
            .SetComputedKey(g => FormatKey(g.CategoryGroupKey))
            .SetComputedTimestamp(g => g.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(g => g.Timestamp)
            .DoNotSerialize(g => g.CategoryGroupKey)
            .SetUpdateDocumentMetadata((g, metadata) => g with { Id = int.Parse(metadata.Id), Timestamp = metadata.Timestamp }));
    }
}
