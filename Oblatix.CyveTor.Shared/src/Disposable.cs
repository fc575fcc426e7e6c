namespace Oblatix.CyveTor.Shared;

/// <summary>A disposable that runs an action once, on the first Dispose.</summary>
public sealed class Disposable : IDisposable
{
    /// <summary>A disposable that does nothing.</summary>
    public static readonly IDisposable Empty = new Disposable(() => { });

    private Action? _dispose;

    public Disposable(Action dispose)
    {
        _dispose = dispose;
    }

    public static IDisposable Create(Action dispose) => new Disposable(dispose);

    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}
