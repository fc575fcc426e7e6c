/*
 * Request filter serialized to JSON as is_completed, which defaults to false.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record GetTasksNotCompletedFilter([property: JsonPropertyName("is_completed")]bool Completed = false);
