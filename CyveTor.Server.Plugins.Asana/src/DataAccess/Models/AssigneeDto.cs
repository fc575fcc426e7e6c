/*
 * Asana assignee reference read from JSON, mapping resource_type explicitly.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.DataAccess.Models;

public record AssigneeDto(string Gid, [property: JsonPropertyName("resource_type")] string ResourceType);
