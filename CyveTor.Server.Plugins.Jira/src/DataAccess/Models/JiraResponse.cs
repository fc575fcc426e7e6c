/*
 * Generic paged response with paging counters, a last-page flag and the page's values.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraResponse<T>(
    string Self,
    string NextPage,
    int MaxResult,
    int StartAt,
    int Total,
    bool IsLast,
    T[] Values);
