/*
 * One page of JQL search results and the token for the next page.
 */
using System.Collections.Generic;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraJqlResponse(
    int StartAt,
    int MaxResults,
    string NextPageToken,
    List<IssueDto> Issues);
