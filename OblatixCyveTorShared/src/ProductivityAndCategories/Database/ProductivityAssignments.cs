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
