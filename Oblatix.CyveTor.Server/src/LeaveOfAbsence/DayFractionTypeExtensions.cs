/*
 * Maps a day-fraction type to the number of days it counts for: a full day is 1 and a half day is
 * 0.5. Any other value throws ArgumentOutOfRangeException.
 */
using System;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public static class DayFractionTypeExtensions
{
	public static decimal ToDayFractionValue(this DayFractionType dayFractionType) => dayFractionType switch
	{
		DayFractionType.FullDay => 1m,
		DayFractionType.HalfDay => 0.5m,
		_ => throw new ArgumentOutOfRangeException(nameof(dayFractionType), dayFractionType, null),
	};
}
