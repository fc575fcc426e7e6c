/*
 * Returns a fixed default calendar colour, built by ColorHelper from RGB 249, 186, 137.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Office365Calendar;

public static class Office365DefaultCalendarColor
{
    public static int Get()
    {
        return ColorHelper.RgbValuesToColor(249, 186, 137);
    }
}
