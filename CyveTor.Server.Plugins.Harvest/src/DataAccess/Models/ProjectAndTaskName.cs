/*
 * Pairs a project name with a task name as an immutable value with value-based equality.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record ProjectAndTaskName(string ProjectName, string TaskName)
{
}
