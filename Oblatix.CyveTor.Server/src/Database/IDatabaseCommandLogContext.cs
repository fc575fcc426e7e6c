namespace Oblatix.CyveTor.Server.Database;

/// <summary>
/// The log of one database command; disposing it writes the finish entry.
/// </summary>
public interface IDatabaseCommandLogContext : IDisposable
{
    void SetRowsAffected(int rowsAffected);

    void SetError(Exception error);
}
