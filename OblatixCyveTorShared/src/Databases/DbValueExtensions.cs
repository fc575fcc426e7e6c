using System.Globalization;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// Conversions of values read from a database.
/// </summary>
public static class DbValueExtensions
{
    public static int AsInt32(this object? value)
    {
        return value.AsNullableInt32() ?? throw new InvalidOperationException("Value is null");
    }

    public static int? AsNullableInt32(this object? value)
    {
        return value is null or DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    public static long? AsNullableInt64(this object? value)
    {
        return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    public static string? AsNullableString(this object? value)
    {
        return value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static string ToHexString(this byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
