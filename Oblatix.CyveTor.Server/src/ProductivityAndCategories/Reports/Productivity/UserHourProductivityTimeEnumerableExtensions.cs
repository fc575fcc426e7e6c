using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class UserHourProductivityTimeEnumerableExtensions
{
    /// <summary>
    /// Use to calculate the sum of times grouped by productive/unproductive.
    /// </summary>
    /// <example>For example, you can use it like this:
    /// local productivity.SumProductivityTimes((productive, unproductive)=>new Text($"Total {productive + unproductive} Productive {productive} Unproductive {unproductive}"));
    /// </example>
    public static TResult SumProductivityTimes<TResult>(
        this IEnumerable<UserHourGroupTime<ProductivityType>> source, Func<TimeSpanSeconds, TimeSpanSeconds, TResult> createResult)
    {
        TimeSpanSeconds productive = TimeSpanSeconds.Zero;
        TimeSpanSeconds unproductive = TimeSpanSeconds.Zero;
        // The source is enumerated once; an empty source yields two zero totals.
        foreach (UserHourGroupTime<ProductivityType> value in source)
        {
            // Uncategorized and any other group id are ignored, so productive plus unproductive
            // can be less than the full tracked time.
            switch (value.GroupId)
            {
                case ProductivityType.Productive:
                    // For example 1800 s and 900 s productive entries give a productive total of
                    // 2700 s.
                    productive += value.TotalTime;
                    break;
                case ProductivityType.Unproductive:
                    unproductive += value.TotalTime;
                    break;
            }
        }

        return createResult(productive, unproductive);
    }
}
