/*
 * Lists the kinds of change a sync update can represent.
 */
namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public enum UpdateType
{
    Create,
    Update,
    Delete
}
