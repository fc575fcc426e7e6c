/*
 * Lists the three kinds of change a sync can apply: create, update, delete.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;

public enum UpdateType
{
    Create,
    Update,
    Delete
}
