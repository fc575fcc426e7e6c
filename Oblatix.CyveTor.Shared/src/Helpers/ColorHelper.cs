using System.Globalization;

namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>Colors as ARGB integers (0xAARRGGBB), like System.Drawing.Color.ToArgb.</summary>
public static class ColorHelper
{
    /// <summary>An opaque color from its red, green and blue values.</summary>
    public static int RgbValuesToColor(int red, int green, int blue) =>
        unchecked((int)(0xFF000000u | ((uint)(red & 0xFF) << 16) | ((uint)(green & 0xFF) << 8) | (uint)(blue & 0xFF)));

    /// <summary>The color as six hexadecimal digits "RRGGBB" (no "#").</summary>
    public static string ToRgbString(this int color) => (color & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>The color of a "#rrggbb" text, as ToArgb reads it.</summary>
    public static int ToRgb(this string color) => ToArgb(color);

    /// <summary>
    /// The ARGB value of "#RRGGBB", "RRGGBB", "#AARRGGBB" or a decimal number; a color without
    /// alpha is opaque. Null or empty gives 0.
    /// </summary>
    public static int ToArgb(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return 0;
        }

        var text = color.Trim();
        if (text.StartsWith('#'))
        {
            var hex = text[1..];
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((int)(hex.Length <= 6 ? 0xFF000000u | value : value));
        }

        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }

        return unchecked((int)(0xFF000000u | uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
    }
}
