/*
 * Maps each character of a Base32 text to its 5-bit value through one shared lookup table, without
 * packing the values into 8-bit bytes.
 */
namespace Oblatix.CyveTor.Server;

internal static class Base32Helpers
{
    /// <summary>
    /// Keys are the alphabet's characters and values their positions, so 'A' is 0, 'Z' is 25, '2'
    /// is 26 and '7' is 31.
    /// </summary>
    private static readonly Dictionary<char, byte> Base32LookupTable =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".Select((character, index) => new
        {
            Character = character,
            Value = (byte)index
        }).ToDictionary(x => x.Character, x => x.Value);

    public static byte[] GetBytes(string? source)
    {
        if (source == null)
            return null;
        var output = new byte[source.Length];
        // Each character gives one byte, its value 0 to 31, so the length matches the source,
        // e.g. "CD" gives [2, 3].
        for (var i = 0; i < output.Length; i++)
            output[i] = GetByte(source[i]);
        return output;
    }

    private static byte GetByte(char character)
    {
        // Upper-casing lets 'c' and 'C' both give 2; any other character, such as '=' padding,
        // throws.
        if (!Base32LookupTable.TryGetValue(char.ToUpper(character), out var result))
            throw new ArgumentException($"Character '{character}' is not valid in a Base32 string", nameof(character));
        return result;
    }
}
