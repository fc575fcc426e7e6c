using CyveTor.Server.Plugins.Scoro.DataAccess.Models;

namespace CyveTor.Server.Plugins.Scoro.Sync.Update;

/// <summary>
/// Before null means create, After null means delete, both set means update.
/// </summary>
public record ScoroUpdate(ScoroTimeEntry? Before, ScoroTimeEntry? After);

public record ScoroUpdateReport(ScoroUpdate Update, Exception? Exception, DateTime SyncUtcTime);
