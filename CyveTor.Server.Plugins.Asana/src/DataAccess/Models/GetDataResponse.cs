/*
 * Generic wrapper for Asana list responses: the data array plus the next_page cursor.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.DataAccess.Models;

public record GetDataResponse<T>([property: JsonPropertyName("data")] T[] Data, [property: JsonPropertyName("next_page")] NextPage NextPage);
