using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// A transaction on its own connection; disposing it without a commit rolls it back.
/// </summary>
public interface IDatabaseTransaction : IDatabaseQueryable
{
    void Commit();

    Task CommitAsync(CancellationToken cancellationToken);
}
