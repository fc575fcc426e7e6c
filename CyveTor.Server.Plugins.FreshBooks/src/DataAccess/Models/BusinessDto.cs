/*
 * JSON shape of a business, where the JSON name account_id binds to AccountId.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record BusinessDto(
    int Id,
    string Name,
    [property: JsonPropertyName("account_id")]
    string AccountId);
