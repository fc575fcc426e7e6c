/*
 * Workspace model built from its DTO field for field; Id serializes under the JSON name gid.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.DataAccess.Models;

public record Workspace([property: JsonPropertyName("gid")] string Id, string Name)
{
	public static Workspace FromDto(WorkspaceDto dto) => new Workspace(dto.Id, dto.Name);
}
