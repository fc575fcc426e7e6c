namespace Oblatix.CyveTor.Shared.Helpers;

public static class ObjectScopeExtensions
{
    /// <summary>Runs the action on the value and returns the same value, e.g. to fill a new object in one expression.</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
