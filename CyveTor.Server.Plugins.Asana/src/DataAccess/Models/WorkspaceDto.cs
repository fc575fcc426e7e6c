/*
 * Workspace as Asana returns it, reading the gid JSON field into Id.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.DataAccess.Models;

public record WorkspaceDto([property: JsonPropertyName("gid")] string Id, string Name);
