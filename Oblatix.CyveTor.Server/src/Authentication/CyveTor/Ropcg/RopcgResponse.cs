/*
 * JSON body of token endpoint replies; null properties are omitted, so a success carries only
 * token and a failure only error.
 */
#nullable enable
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgResponse
{
    /// <summary>
    /// Bearer access token
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "token")]
    public string? Token { get; set; }

    /// <summary>
    /// Error code
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "error")]
    public string? Error { get; set; }

    /// <summary>
    /// Error description
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "error_description")]
    public string? ErrorDescription { get; set; }
}
