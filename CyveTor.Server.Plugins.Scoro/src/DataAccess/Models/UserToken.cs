/*
 * Pairs a token string with its user settings, read and written as JSON fields "token" and
 * "settings".
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record UserToken(
    [property: JsonPropertyName("token")]
    string Token,
    [property: JsonPropertyName("settings")]
    UserSettings Settings
);
