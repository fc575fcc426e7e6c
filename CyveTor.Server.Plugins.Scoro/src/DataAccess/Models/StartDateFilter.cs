/*
 * Date-range filter whose bounds go out as date-only strings under from_date and to_date, built
 * from two DateTime values.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record StartDateFilter(
    [property: JsonPropertyName("from_date")]
    string FromDate,
    [property: JsonPropertyName("to_date")]
    string ToDate
)
{
    public static StartDateFilter FromDateTime(DateTime from, DateTime to)
    {
        // The yyyy-MM-dd format keeps only the date, so any time of day is dropped.
        return new StartDateFilter(from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));
    }
}
