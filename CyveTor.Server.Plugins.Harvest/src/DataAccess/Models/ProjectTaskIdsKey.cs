/*
 * Orders project and task id pairs by project id first, then by task id, for use as a sort key.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record ProjectTaskIdsKey(long ProjectId, long TaskId) : IComparable<ProjectTaskIdsKey>
{
    public int CompareTo(ProjectTaskIdsKey? other)
    {
        // A null key sorts before any real key, so nulls come first in ascending order.
        if (other == null)
        {
            return 1;
        }

        var projectIdComparison = ProjectId.CompareTo(other.ProjectId);
        // For example, (1,9) precedes (2,1), and (2,1) precedes (2,5).
        return projectIdComparison != 0
            ? projectIdComparison
            : TaskId.CompareTo(other.TaskId);
    }
}
