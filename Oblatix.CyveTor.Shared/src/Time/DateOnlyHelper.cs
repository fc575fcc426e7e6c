namespace Oblatix.CyveTor.Shared.Time;

public static class DateOnlyHelper
{
    public static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;
    public static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;
}
