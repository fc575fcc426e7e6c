using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;

/// <summary>
/// An updater that runs SQL scripts, each given one (null for none), in the order given. A version
/// with no script only records the version.
/// </summary>
public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
{
    private readonly string?[] _scripts;

    public Version Version { get; }

    public SqlScriptDatabaseVersionUpdater(Version version, string? script = null, string? secondScript = null, string? thirdScript = null)
    {
        Version = version;
        _scripts = [script, secondScript, thirdScript];
    }

    public async Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        foreach (var script in _scripts)
        {
            if (!string.IsNullOrWhiteSpace(script))
                await queryable.ExecuteNonQueryAsync(script, null, cancellationToken).ConfigureAwait(false);
        }
    }
}
