using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

/// <summary>
/// All stored assignments. Browsers' application assignments are left out of
/// AllExcludingBrowsers, because time in a browser is assigned by web site.
/// </summary>
public class ProductivityAssignments
{
    public ProductivityAssignments(Assignment[] all)
    {
        All = all;
        AllExcludingBrowsers = all
            .Where(a => !(a.Key.Group.GroupType == AssignmentGroupType.Application && Browsers.IsBrowser(a.Key.Group.GroupKey)))
            .ToArray();
    }

    public Assignment[] All { get; }

    public Assignment[] AllExcludingBrowsers { get; }

    /// <summary>Some group has a productivity type assigned, so productivity can be reported.</summary>
    public bool IsProductivityDefined => All.Any(a => a.Value.ProductivityType != null);

    /// <summary>Some group has a category assigned, so categories can be reported.</summary>
    public bool IsCategoriesDefined => All.Any(a => a.Value.CategoryId != null);
}

public class ProductivityAssignmentsReader
{
    private readonly ProductivityAssignmentDatabase _database;

    public ProductivityAssignmentsReader(ProductivityAssignmentDatabase database)
    {
        _database = database;
    }

    public async Task<ProductivityAssignments> GetAsync(CancellationToken cancellationToken = default)
    {
        var documents = await _database.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return new ProductivityAssignments(documents.Select(d => d.ToAssignment()).Where(a => a.Value != AssignmentValue.Empty).ToArray());
    }
}
