namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// A held update lock of one timeline, with the timeline as read under the lock.
/// </summary>
public sealed class SingleTimelineLock : IDisposable
{
    private readonly IDisposable _lock;

    public Timeline Timeline { get; }

    public SingleTimelineLock(Timeline timeline, IDisposable timelineLock)
    {
        Timeline = timeline;
        _lock = timelineLock;
    }

    public void Dispose() => _lock.Dispose();
}
