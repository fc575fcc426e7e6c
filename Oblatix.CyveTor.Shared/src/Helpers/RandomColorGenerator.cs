using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>A color picked from the text, the same for the same text (ignoring case).</summary>
public static class RandomColorGenerator
{
    public static int GetRandomColor(this string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToUpperInvariant()));
        // Hue from the hash, with saturation and lightness kept in a readable range.
        var hue = (hash[0] << 8 | hash[1]) % 360;
        var saturation = 0.45 + hash[2] / 255.0 * 0.35;
        var lightness = 0.45 + hash[3] / 255.0 * 0.15;
        var (r, g, b) = HslToRgb(hue, saturation, lightness);
        return ColorHelper.RgbValuesToColor(r, g, b);
    }

    private static (int, int, int) HslToRgb(double hue, double saturation, double lightness)
    {
        var c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = lightness - c / 2;
        var (r, g, b) = hue switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x)
        };
        return ((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }
}
