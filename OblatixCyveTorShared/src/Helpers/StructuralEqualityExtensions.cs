namespace Oblatix.CyveTor.Shared.Helpers;

public static class StructuralEqualityExtensions
{
    /// <summary>
    /// True when both arrays are null, or both hold equal items in the same order.
    /// </summary>
    public static bool StructuralEquals<T>(this T[]? first, T[]? second)
    {
        if (first is null || second is null)
            return first is null && second is null;
        return first.SequenceEqual(second);
    }
}
