/*
 * Converts a DateOnly to a DateTime at midnight and, through that, to the shared Date type.
 */
using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public static class DateOnlyExtensions
{
	public static DateTime ToDateTime(this DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

	public static Date ToDate(this DateOnly date) => SharedDateTimeHelper.ToDate(date.ToDateTime());
}
