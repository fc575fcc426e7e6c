/*
 * Shapes the JSON body of a user login request; the lang and device fields take fixed default
 * values unless the caller supplies others, and Request is serialized as whatever object is
 * passed.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroUserAuthenticationRequest(
    [property: JsonPropertyName("company_account_id")] string CompanyAccountId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("request")] object Request,
    [property: JsonPropertyName("lang")] string Lang = "eng",
    [property: JsonPropertyName("device_type")] string DeviceType = "computer",
    [property: JsonPropertyName("device_name")] string DeviceName = "My pc",
    [property: JsonPropertyName("device_id")] string DeviceId = "123456789987654321"
);
