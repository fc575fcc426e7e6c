namespace Oblatix.CyveTor.Shared;

/// <summary>A service that keeps a cache which can be switched on and off (switching clears it).</summary>
public interface ICacheThings
{
    void EnableCache(bool enabled);
}

/// <summary>As <see cref="ICacheThings"/>, for caches switched asynchronously.</summary>
public interface ICacheThingsAsync
{
    Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken);
}
