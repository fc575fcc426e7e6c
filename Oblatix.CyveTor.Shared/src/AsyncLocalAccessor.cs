namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A value that flows with the asynchronous call (AsyncLocal). <see cref="CreateScope"/> sets it
/// for the calls within the scope and restores the previous value when the scope is disposed.
/// </summary>
public sealed class AsyncLocalAccessor<T>
{
    private readonly AsyncLocal<Holder?> _current = new();
    private readonly Func<T> _defaultValue;

    public AsyncLocalAccessor(Func<T> defaultValue)
    {
        _defaultValue = defaultValue;
    }

    public T Value
    {
        get
        {
            var holder = _current.Value;
            return holder is null ? _defaultValue() : holder.Value;
        }
        set
        {
            var holder = _current.Value;
            if (holder is null)
            {
                _current.Value = new Holder(value);
            }
            else
            {
                holder.Value = value;
            }
        }
    }

    public IDisposable CreateScope(T value)
    {
        var previous = _current.Value;
        _current.Value = new Holder(value);
        return Disposable.Create(() => _current.Value = previous);
    }

    private sealed class Holder(T value)
    {
        public T Value { get; set; } = value;
    }
}
