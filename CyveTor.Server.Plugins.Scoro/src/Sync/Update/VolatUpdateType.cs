/*
 * Names three kinds of change a sync update can carry: create, update, delete.
 */
namespace CyveTor.Server.Plugins.Scoro.Sync.Update;

public enum VolatUpdateType { Create, Update, Delete }
