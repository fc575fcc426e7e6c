/*
 * Holds one timed activity span, from start to end time, tagged with an optional typed group.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public record ProductivityAndCategoriesActivity<TGroup>


    (TGroup? Group, DateTimeSeconds StartTime, DateTimeSeconds EndTime) : IProductivityAndCategoriesActivity where TGroup : IProductivityAndCategoriesGroup

{
    /// <summary>
    /// The explicit implementation widens the typed group, so interface callers see it as the base
    /// group type.
    /// </summary>
    IProductivityAndCategoriesGroup? IProductivityAndCategoriesActivity.Group => Group;
}
