using System.Diagnostics;

namespace Oblatix.CyveTor.Shared;

public static class ObservableExtensions
{
    /// <summary>
    /// Subscribes so that an exception thrown by the handler is written to the trace and does not
    /// end the subscription or reach the source.
    /// </summary>
    public static IDisposable SafeSubscribe<T>(this IObservable<T> source, Action<T> onNext) =>
        source.Subscribe(new SafeObserver<T>(onNext));

    /// <summary>As <see cref="SafeSubscribe{T}(IObservable{T}, Action{T})"/>, for an asynchronous handler.</summary>
    public static IDisposable SafeSubscribe<T>(this IObservable<T> source, Func<T, Task> onNext) =>
        source.Subscribe(new SafeObserver<T>(value => onNext(value).Forget()));

    private sealed class SafeObserver<T>(Action<T> onNext) : IObserver<T>
    {
        public void OnNext(T value)
        {
            try
            {
                onNext(value);
            }
            catch (Exception e)
            {
                Trace.TraceError("An observer failed: " + e);
            }
        }

        public void OnError(Exception error) => Trace.TraceError("An observed source failed: " + error);

        public void OnCompleted()
        {
        }
    }
}
