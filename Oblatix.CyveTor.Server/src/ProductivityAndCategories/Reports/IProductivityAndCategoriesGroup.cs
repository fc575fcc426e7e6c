using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

/// <summary>
/// What productivity and category reports group time by: a productivity type or a category.
/// </summary>
public interface IProductivityAndCategoriesGroup
{
    int Id { get; }
    string Name { get; }
    string Color { get; }
}

/// <summary>
/// A stretch of time in one group.
/// </summary>
public interface IProductivityAndCategoriesActivity
{
    IProductivityAndCategoriesGroup? Group { get; }
    DateTimeSeconds StartTime { get; }
    DateTimeSeconds EndTime { get; }
}

/// <summary>
/// Gives the report group for each assignment value (values with no group are left out).
/// </summary>
public interface IProductivityAndCategoriesActivityReaderGroupProvider<TGroup> where TGroup : IProductivityAndCategoriesGroup
{
    Task<IReadOnlyDictionary<AssignmentValue, TGroup>> GetGroupsAsync(IEnumerable<AssignmentValue> assignmentValues,
        CancellationToken cancellationToken = default);
}
