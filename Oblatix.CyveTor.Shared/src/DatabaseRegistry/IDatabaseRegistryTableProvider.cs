namespace Oblatix.CyveTor.Shared.DatabaseRegistry;

/// <summary>
/// The SQL of one server kind for the Registry table (RegistryKey, Value, Timestamp,
/// UpdatedUtcTime). Parameters: @RegistryKey, @Value, @Timestamp, @UpdatedUtcTime,
/// @CurrentTimestamp (the expected stored timestamp) and @RegistryKeyStart (a LIKE pattern).
/// </summary>
public interface IDatabaseRegistryTableProvider
{
    string CreateScript();

    /// <summary>
    /// Returns a row when the table exists.
    /// </summary>
    string TableExistsSql();

    string CreateSql();

    string UpdateSql();

    string GetByKeySql();

    string DeleteSql();

    string GetByKeyStartSql();
}
