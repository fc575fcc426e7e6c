/*
 * Same JSON fields as StartDateFilter, but FromDateTime keeps the full time instead of only the
 * date.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record StartDateTimeFilter(
    [property: JsonPropertyName("from_date")]
    string FromDate,
    [property: JsonPropertyName("to_date")]
    string ToDate
)
{
    public static StartDateTimeFilter FromDateTime(DateTime from, DateTime to)
    {
        // The round-trip "o" format includes fractional seconds, plus Z or an offset when the
        // DateTime kind is Utc or Local.
        return new StartDateTimeFilter(from.ToString("o"), to.ToString("o"));
    }
}
