/*
 * Holds the id and name of the task nested inside an assignment.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record TaskDto(long Id, string Name)
{
}
