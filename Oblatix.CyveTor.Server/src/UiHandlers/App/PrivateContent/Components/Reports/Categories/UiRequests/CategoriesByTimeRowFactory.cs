/*
 * Turns category times into one row for each date interval from from to to, with hours placed in
 * the order the categories were given. The generator steps through the intervals alongside the
 * times sorted by date. It sums them into one shared buffer, which is zeroed when each interval
 * starts and copied into a row before moving on.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public class CategoriesByTimeRowFactory
{
	private readonly IReadOnlyDictionary<int, int> _indexByCategoryId;

	public CategoriesByTimeRowFactory(IReadOnlyCollection<Category> categories)
	{
		// Maps each category id to its position in the input; a duplicate id makes ToDictionary
		// throw.
		_indexByCategoryId = categories
			.Select((c, i) => (Id: c.Id, Index: i))
			.ToDictionary(t => t.Id, t => t.Index);
	}

	public IEnumerable<CategoriesByTimeRow> CreateCategoriesByTimeRows(
		IEnumerable<UserHourGroupTime<int>> times,
		DateOnly from,
		DateOnly to,
		GroupByTime groupByTime,
		DayOfWeek firstDayOfWeek,
		HashSet<DayOfWeek> daysOfWeek
	)
	{
		using var dateIntervalEnumerator = Interval
			.Create(from, to)
			.GetDateIntervals(groupByTime, firstDayOfWeek, daysOfWeek)
			.GetEnumerator();

		// This is a placeholder that the first MoveNext replaces before any row is built.
		var currentInterval = Interval.Create(DateOnly.MinValue, DateOnly.MinValue);
		var categoryTimes = new TimeSpanSeconds[_indexByCategoryId.Count];


		// Returns false once the intervals run out, which ends the whole sequence.
		bool MoveNextToIntervalAndReset()
		{
			if (!dateIntervalEnumerator.MoveNext()) return false;

			currentInterval = dateIntervalEnumerator.Current;

			for (var i = 0; i < categoryTimes.Length; i++)
				categoryTimes[i] = TimeSpanSeconds.Zero;

			return true;
		}

		// Accumulate row counts.
		void AccumulateRow(UserHourGroupTime<int> time)
		{
			// Times whose group id matches no category are dropped.
			if (_indexByCategoryId.TryGetValue(time.GroupId, out var index))
				categoryTimes[index] += time.TotalTime;
		}

		CategoriesByTimeRow CreateRow()
			=> CategoriesByTimeRow.Create(currentInterval.Start, categoryTimes);

		if (!MoveNextToIntervalAndReset()) yield break;

		foreach (var time in times.OrderBy(t => t.Date))
		{
			// Yield row and find next interval.
			while (time.Date > currentInterval.End)
			{
				yield return CreateRow();

				if (!MoveNextToIntervalAndReset()) yield break;
			}

			AccumulateRow(time);
		}

		// Yield row of not empty counts.
		if (!categoryTimes.Any(t => t > TimeSpanSeconds.Zero)) yield break;

		yield return CreateRow();
	}
}
