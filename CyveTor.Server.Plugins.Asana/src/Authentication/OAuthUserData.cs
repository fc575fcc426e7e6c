/*
 * Binds the user object of the token response by JSON name; Id and Email are what get saved for a
 * non-admin user.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public record OAuthUserData(
    [property: JsonPropertyName("id")]
    long Id,
    [property: JsonPropertyName("gid")]
    long Gid,
    [property: JsonPropertyName("email")]
    string Email, 
    [property: JsonPropertyName("name")]
    string Name);
