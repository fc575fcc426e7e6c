/*
 * Holds the user id read from a JSON user_id property.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record UserSettings
(
    [property: JsonPropertyName("user_id")] int UserId
);
