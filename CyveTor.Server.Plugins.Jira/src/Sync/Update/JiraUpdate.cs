/*
 * Pairs a worklog's prior state, null when new, with its target state.
 */
using CyveTor.Server.Plugins.Jira.DataAccess.Models;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public record JiraUpdate(Worklog? Before, Worklog After);
