// Stand-in for Infralution.Licensing.LicensingBase32Helper (the real library is not served on NuGet).
namespace Infralution.Licensing;

public static class LicensingBase32Helper
{
    /// <summary>The base-32 digits: 0-9 then A-V (not case-sensitive).</summary>
    private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUV";

    /// <summary>
    /// One byte per character: the value (0-31) of each base-32 digit. Throws FormatException for a
    /// character that is not a digit.
    /// </summary>
    public static byte[] ToBase32ByteArray(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var result = new byte[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            var index = Digits.IndexOf(char.ToUpperInvariant(value[i]));
            if (index < 0)
                throw new FormatException($"'{value[i]}' is not a base-32 digit.");
            result[i] = (byte)index;
        }
        return result;
    }
}
