using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// Builds the SQL condition for a list of hour ranges: Hour at or after each range's first
/// parameter and before its second, the ranges joined with "or".
/// </summary>
public static class HourConditionBuilder
{
    public static string GetHourConditions(Tuple<DbQueryParameter, DbQueryParameter>[] hourRanges, bool addWhere)
    {
        if (hourRanges.Length == 0)
            return addWhere ? "where 1 = 0" : "1 = 0";

        var condition = string.Join(" or ", hourRanges.Select(r => $"(Hour >= @{r.Item1.Name} and Hour < @{r.Item2.Name})"));
        return addWhere ? $"where ({condition})" : $"({condition})";
    }

    public static IEnumerable<DbQueryParameter> GetParameters(this Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable) =>
        hourQueryByTable.Values.SelectMany(r => r).SelectMany(r => new[] { r.Item1, r.Item2 }).DistinctBy(p => p.Name);
}
