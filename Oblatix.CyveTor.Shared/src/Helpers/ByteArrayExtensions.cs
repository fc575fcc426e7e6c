namespace Oblatix.CyveTor.Shared.Helpers;

public static class ByteArrayExtensions
{
    /// <summary>The bytes as lower-case hexadecimal digits.</summary>
    public static string ToHexString(this byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
