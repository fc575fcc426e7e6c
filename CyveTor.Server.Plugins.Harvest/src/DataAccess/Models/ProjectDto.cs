/*
 * Holds only a project's id, name and code, with no users or assignments.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record ProjectDto(long Id, string Name, string Code);
