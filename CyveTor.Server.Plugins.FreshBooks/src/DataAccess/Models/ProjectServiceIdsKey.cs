/*
 * Key made of a project id and an optional service id, ordered first by project and then by
 * service. A missing service id sorts before any present one. As a record, it also has value
 * equality on both ids.
 */
using System;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models
{
    public record ProjectServiceIdsKey(int ProjectId, int? ServiceId) : IComparable<ProjectServiceIdsKey>
    {
        public int CompareTo(ProjectServiceIdsKey? other)
        {
            if (other is null)
            {
                return 1;
            }

            var projectIdComparison = ProjectId.CompareTo(other.ProjectId);
            if (projectIdComparison == 0)
            {
                // if one of the ids has a value and the other doesn't, then the one with a value is greater
                if (!ServiceId.HasValue && !other.ServiceId.HasValue)
                {
                    return 0;
                }

                if (!ServiceId.HasValue)
                {
                    return -1;
                }

                if (!other.ServiceId.HasValue)
                {
                    return 1;
                }

                // Example: (5, null) < (5, 2) < (5, 7) < (6, null), and any key sorts above null.
                return ServiceId.Value.CompareTo(other.ServiceId.Value);
            }
            else
            {
                return projectIdComparison;
            }
        }
    }
}
