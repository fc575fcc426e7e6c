/*
 * Groups a project's id, name and code with its users and task assignments.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record Project(long Id, string Name, string Code, User[] Users, ProjectTask[] Assignments);
