/*
 * JSON shape of a member, where Id binds to the identity_id property rather than id.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksMemberDto([property: JsonPropertyName("identity_id")] int Id);
