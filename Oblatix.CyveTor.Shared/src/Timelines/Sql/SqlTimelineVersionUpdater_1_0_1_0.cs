using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Timelines.Sql;

/// <summary>
/// Creates the ChangeLog table: one row per timeline, its state as JSON and a version number.
/// <paramref name="keyColumn"/> is the database's quoted form of the word Key ("Key", or "[Key]"
/// on SQL Server), which tells the dialect; <paramref name="clustered"/> asks SQL Server for a
/// clustered primary key.
/// </summary>
public class SqlTimelineVersionUpdater_1_0_1_0(string keyColumn, bool clustered) : ISqlDatabaseVersionUpdater
{
    public Version Version { get; } = new(1, 0, 1, 0);

    public Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        var isSqlServer = keyColumn.StartsWith('[');
        var largeText = isSqlServer ? "nvarchar(max)" : "text";
        var primaryKey = isSqlServer ? (clustered ? "primary key clustered" : "primary key nonclustered") : "primary key";
        return queryable.ExecuteNonQueryAsync(
            $"create table ChangeLog (ChangeLogKey varchar(400) not null {primaryKey}, State {largeText} not null, Timestamp bigint not null)",
            null, cancellationToken);
    }
}
