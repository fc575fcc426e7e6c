/*
 * Time-entry request filter pairing a date range with user ids, serialized as start_datetime and
 * user_id.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record GetTimeEntriesFilter(
    [property: JsonPropertyName("start_datetime")]
    StartDateFilter StartDatetime,
    [property: JsonPropertyName("user_id")] int[] ScoroUserIds
);
