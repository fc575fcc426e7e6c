namespace Oblatix.CyveTor.Shared;

public static class Disposable
{
    /// <summary>A disposable that does nothing.</summary>
    public static readonly IDisposable Empty = new EmptyDisposable();

    /// <summary>A disposable that runs <paramref name="dispose"/> once, on the first Dispose.</summary>
    public static IDisposable Create(Action dispose) => new ActionDisposable(dispose);

    private sealed class EmptyDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }

    private sealed class ActionDisposable(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
