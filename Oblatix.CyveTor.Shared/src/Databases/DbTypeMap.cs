using System.Data;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// The DbType to give a parameter for a value; null leaves it to the provider (null values and
/// date-times, whose kind the provider reads).
/// </summary>
public static class DbTypeMap
{
    public static DbType? GetDbType(object? value)
    {
        return value switch
        {
            null or DBNull => null,
            string => DbType.String,
            int => DbType.Int32,
            long => DbType.Int64,
            short => DbType.Int16,
            byte => DbType.Byte,
            bool => DbType.Boolean,
            decimal => DbType.Decimal,
            double => DbType.Double,
            float => DbType.Single,
            Guid => DbType.Guid,
            byte[] => DbType.Binary,
            _ => null
        };
    }
}
