using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// The account's settings; only whether time entries take start and end timestamps is read.
/// </summary>
public record CompanyDto([property: JsonPropertyName("wants_timestamp_timers")] bool WantsTimestampTimers);
