using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Timelines.Extensions;

/// <summary>
/// The body of an outside service's notice that a user took back its authorization, e.g.
/// { "event": "app_deauthorized", "payload": { "user_id": "..." } }.
/// </summary>
public class DeauthorizationContent
{
    [JsonProperty("event")]
    public string? Event { get; set; }

    [JsonProperty("payload")]
    public DeauthorizationPayload? Payload { get; set; }
}

public class DeauthorizationPayload
{
    [JsonProperty("account_id")]
    public string? AccountId { get; set; }

    [JsonProperty("user_id")]
    public string? UserId { get; set; }

    [JsonProperty("deauthorization_time")]
    public string? DeauthorizationTime { get; set; }
}
