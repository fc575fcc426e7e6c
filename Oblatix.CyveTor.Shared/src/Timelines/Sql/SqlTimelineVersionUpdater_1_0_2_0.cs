using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Timelines.Sql;

/// <summary>
/// Creates the TimelineEnvironment table: one row per device environment, as JSON.
/// </summary>
public class SqlTimelineVersionUpdater_1_0_2_0 : ISqlDatabaseVersionUpdater
{
    public Version Version { get; } = new(1, 0, 2, 0);

    public Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        return queryable.ExecuteNonQueryAsync(
            "create table TimelineEnvironment (EnvironmentId varchar(400) not null primary key, Content varchar(8000) not null)",
            null, cancellationToken);
    }
}
