namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The result of a request that returns nothing.
/// </summary>
public readonly record struct Unit
{
    public static readonly Unit Value = default;

    public static Task<Unit> Task { get; } = System.Threading.Tasks.Task.FromResult(Value);

    public override string ToString() => "()";
}
