/*
 * Supplies the SQL Server text for a key-value Registry table: its creation script, an existence
 * test, and parameterized insert, read, update and delete statements. Update and delete both carry
 * an optimistic concurrency check on Timestamp.
 */
using Oblatix.CyveTor.Shared.DatabaseRegistry;

namespace Shared.Storage.MsSql.DatabaseRegistry
{
    public class MsSqlDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
    {
        public string CreateScript()
        {
            return DatabaseRegistryScripts.CreateDatabaseRegistry;
        }

        public string TableExistsSql()
        {
            // Yields a row only for a base table named Registry; a view of that name does not
            // count.
            return $"select 1 from INFORMATION_SCHEMA.TABLES where table_name = 'Registry' and table_type <> 'view'";
        }

        public string CreateSql()
        {
            return $"insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
        }

        public string UpdateSql()
        {
            // Matches no row when the stored Timestamp differs from @CurrentTimestamp, so a write
            // based on a stale read changes nothing.
            return $"update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeySql()
        {
            return $"select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
        }

        public string DeleteSql()
        {
            return $"delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeyStartSql()
        {
            // LIKE adds no wildcard itself, so @RegistryKeyStart must contain one: app.% matches
            // every key that begins with app.
            return $"select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
        }
    }
}
