/*
 * Immutable value-compared record that pairs an Id string with an assignee account id.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraTagCombinationCustomData(
    string Id,
    string AssigneeAccountId);
