/*
 * Streams a user's productivity activity for a date range as pieces split by shifted day. The two
 * dates are turned into real start and end times using the day-start shift. Activities whose group
 * has the default productivity type are dropped. Each remaining activity is split along
 * shifted-day boundaries, so every yielded item carries its productivity type, its day and a
 * time-of-day interval.
 */
#nullable enable

using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class ProductivityAndCategoriesActivityReaderExtensions
{
	public static async IAsyncEnumerable<ProductivityActivity> GetProductivityActivitiesAsync(
		this ProductivityAndCategoriesActivityReader productivityReader,
		int userId,
		DateOnly from, DateOnly to,
		DayStartShift dayStartShift,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		var realDayStartTime = from.RealDayStartTime(dayStartShift);
		var realDayEndTime = to.RealDayEndTime(dayStartShift);

		var activity = productivityReader
			.GetActivitiesAsync<ProductivityGroup>(userId, realDayStartTime, realDayEndTime, cancellationToken: cancellationToken)
			.Where(a => a.Group.ProductivityType != default)
			.WithCancellation(cancellationToken)
			.ConfigureAwait(false);

		await using var asyncEnumerator = activity.GetAsyncEnumerator();
		while (await asyncEnumerator.MoveNextAsync())
		{
			var productivityActivity = asyncEnumerator.Current;

			var interval = Interval.Create(productivityActivity.StartTime, productivityActivity.EndTime);

			// An activity that crosses a shifted-day boundary yields one item per day, and pieces
			// whose day falls outside from..to inclusive are skipped.
			foreach (var (date, timeOnlyInterval) in interval.GetTimeIntervalsByShiftedDay(dayStartShift)
				.Where(ti => ti.Key >= from && ti.Key <= to))
			{
				yield return new ProductivityActivity(productivityActivity.Group.ProductivityType, date, timeOnlyInterval);
			}
		}
	}
}
