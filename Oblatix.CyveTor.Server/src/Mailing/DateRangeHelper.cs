/*
 * Turns a mailing date range into display text. Format puts a translated lowercase word in front
 * of year and week ranges, then calls FormatWithoutText for the dates themselves.
 * FormatWithoutText uses invariant-culture patterns, so month and weekday names come out in
 * English whatever the server locale. Year and Month read only range.Start, while Week and Custom
 * join Start and End with " - ".
 */
using System.Globalization;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Mailing;

public static class DateRangeHelper {

	public static string Format(MailingDateRangeType dateRangeType, Interval<DateOnly> range, Translation translation) {

		var formattedInterval = dateRangeType switch {
			MailingDateRangeType.Year =>
				translation.Mapper.GetValueOrDefault("yearLowercase") + " " + FormatWithoutText(dateRangeType, range),
			MailingDateRangeType.Week =>
				translation.Mapper.GetValueOrDefault("weekLowercase") + " " + FormatWithoutText(dateRangeType, range),
			_ => FormatWithoutText(dateRangeType, range)
		};

		return formattedInterval;
	}

	public static string FormatWithoutText(MailingDateRangeType dateRangeType, Interval<DateOnly> range) {

		// Month gives the full month name, a comma and the year. Day gives the short weekday,
		// short month, two-digit day and four-digit year. Any enum value without an arm throws
		// ArgumentException.
		var formattedInterval = dateRangeType switch {
			MailingDateRangeType.Year => range.Start.Year.ToString(),
			MailingDateRangeType.Month => $"{range.Start.ToString("MMMM", DateTimeFormatInfo.InvariantInfo)}, {range.Start.Year}",
			MailingDateRangeType.Week => $"{range.Start.ToString("ddd, MMM dd, yyyy", DateTimeFormatInfo.InvariantInfo)} - {range.End.ToString("ddd, MMM dd, yyyy", DateTimeFormatInfo.InvariantInfo)}",
			MailingDateRangeType.Day => range.Start.ToString("ddd, MMM dd, yyyy", CultureInfo.InvariantCulture),
			MailingDateRangeType.Custom => $"{range.Start.ToString("ddd, MMM dd, yyyy", DateTimeFormatInfo.InvariantInfo)} - {range.End.ToString("ddd, MMM dd, yyyy", DateTimeFormatInfo.InvariantInfo)}",
			_ => throw new ArgumentException("Mail date range type not recognized.")
		};

		return formattedInterval;
	}
}
