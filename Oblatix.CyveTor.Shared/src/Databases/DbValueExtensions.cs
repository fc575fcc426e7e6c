using System.Globalization;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// Conversions of values read from a database (AsInt32 is in the root namespace).
/// </summary>
public static class DbValueExtensions
{
    public static int? AsNullableInt32(this object? value)
    {
        return value is null or DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    public static long? AsNullableInt64(this object? value)
    {
        return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
}
