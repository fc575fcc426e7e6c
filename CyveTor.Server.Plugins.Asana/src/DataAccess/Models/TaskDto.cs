/*
 * Task fields read from Asana, with the assignee as a nested reference.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.DataAccess.Models;

public record TaskDto(string Gid, string Name, string Notes, AssigneeDto Assignee);
