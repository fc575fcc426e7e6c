/*
 * Declares two records: one row of total time per user, date, hour and group, and a query that
 * selects timelines by date range, predicate, weekdays and hours.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Time;

/// <summary>
/// T is limited to value types, so GroupId can never be null.
/// </summary>
[SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Global")]
public record UserHourGroupTime<T>(int UserId, DateOnly Date, TimeOnlyHours Hour, T GroupId, TimeSpanSeconds TotalTime)
    where T : struct;

public record UserHourGroupTimeQuery(
    DateOnly From,
    DateOnly To,
    Func<Timeline, bool> TimelineFilter,
    IReadOnlySet<DayOfWeek> DaysOfWeek,
    TimeOnlyHoursInterval HoursOfDay);
