using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

/// <summary>
/// The productivity and category assignments, one document each ("ProductivityAssignment"),
/// keyed by assignee and group.
/// </summary>
public class ProductivityAssignmentDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public ProductivityAssignmentDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task<ProductivityAssignmentDocument[]> GetAllAsync(CancellationToken cancellationToken) =>
        await _documentDatabase.GetAsync<ProductivityAssignmentDocument>(DocumentQuery.All, cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public Task<ProductivityAssignmentDocument> CreateAsync(ProductivityAssignmentDocument document, CancellationToken cancellationToken) =>
        _documentDatabase.CreateAsync(document, cancellationToken);

    public Task<ProductivityAssignmentDocument> UpdateAsync(ProductivityAssignmentDocument document, CancellationToken cancellationToken) =>
        _documentDatabase.UpdateAsync(document, cancellationToken);

    public Task<bool> DeleteAsync(ProductivityAssignmentDocument document, CancellationToken cancellationToken) =>
        _documentDatabase.DeleteAsync(document, cancellationToken);

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<ProductivityAssignmentDocument>()
            .SetDocumentType("ProductivityAssignment")
            .SetId(d => d.Id, serialize: false)
            .SetComputedKey(d => d.CreateKey())
            .SetComputedTimestamp(d => d.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdateDocumentMetadata((d, metadata) =>
            {
                d.Id = int.Parse(metadata.Id);
                d.Timestamp = metadata.Timestamp;
                return d;
            }));
    }
}

/// <summary>
/// One assignment as stored.
/// </summary>
public class ProductivityAssignmentDocument
{
    public int Id { get; set; }
    public string? Timestamp { get; set; }
    public AssigneeType? AssigneeType { get; set; }
    public int? AssigneeId { get; set; }
    public AssignmentGroupType GroupType { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public ProductivityType? ProductivityType { get; set; }
    public int? CategoryId { get; set; }
    public bool IsProductivityTypeManual { get; set; }
    public bool IsCategoryManual { get; set; }

    public string CreateKey() => $"{AssigneeType}:{AssigneeId}:{GroupType}:{GroupKey}";

    public Assignment ToAssignment() => new(
        new AssignmentKey(AssigneeType != null && AssigneeId != null ? new Assignee(AssigneeType.Value, AssigneeId.Value) : null,
            new AssignmentGroup(GroupType, GroupKey)),
        new AssignmentValue(ProductivityType, CategoryId, IsProductivityTypeManual, IsCategoryManual));

    public static ProductivityAssignmentDocument From(Assignment assignment, int id = 0, string? timestamp = null) => new()
    {
        Id = id,
        Timestamp = timestamp,
        AssigneeType = assignment.Key.Assignee?.Type,
        AssigneeId = assignment.Key.Assignee?.Id,
        GroupType = assignment.Key.Group.GroupType,
        GroupKey = assignment.Key.Group.GroupKey,
        ProductivityType = assignment.Value.ProductivityType,
        CategoryId = assignment.Value.CategoryId,
        IsProductivityTypeManual = assignment.Value.IsProductivityTypeManual,
        IsCategoryManual = assignment.Value.IsCategoryManual,
    };
}
