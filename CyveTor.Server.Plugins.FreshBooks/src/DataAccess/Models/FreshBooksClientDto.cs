/*
 * JSON shape of a client, where the JSON names fname and lname bind to FirstName and LastName.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksClientDto(
    int Id,
    string Organization,
    [property: JsonPropertyName("fname")]
    string FirstName,
    [property: JsonPropertyName("lname")]
    string LastName);
