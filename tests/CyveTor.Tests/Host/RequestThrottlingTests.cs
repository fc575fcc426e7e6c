using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Oblatix.CyveTor.Server.RequestThrottling;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Host;

/// <summary>
/// The request throttling of the pipeline (web.throttling): one request at a time with a queue of
/// one; a request is let through when a slot is free, waits in the queue, or is refused with 429
/// and a Retry-After from the settings' range.
/// </summary>
public sealed class RequestThrottlingTests
{
    private readonly RequestThrottlingService _service = new(Settings(new Dictionary<string, object>
    {
        ["minRetryAfter"] = 7,
        ["maxRetryAfter"] = 8,
        ["rules"] = new object[] { new Dictionary<string, object> { ["maxConcurrency"] = 1, ["maxQueueLength"] = 1 } },
    }));

    private readonly TaskCompletionSource _release = new();
    private int _started;

    [Fact]
    public async Task ARequestWaitsForTheSlotAndAFullQueueIsRefusedUntilTheRunningRequestCompletes()
    {
        var middleware = new RequestThrottlingMiddleware(async _ =>
        {
            Interlocked.Increment(ref _started);
            await _release.Task;
        }, _service, new Lifetime());

        var first = NewContext();
        var firstTask = middleware.Invoke(first.Context, new NoUser());
        var second = NewContext();
        var secondTask = middleware.Invoke(second.Context, new NoUser());
        var third = NewContext();
        await middleware.Invoke(third.Context, new NoUser());

        Assert.Equal(StatusCodes.Status429TooManyRequests, third.Context.Response.StatusCode);
        Assert.Equal("7", third.Context.Response.Headers.RetryAfter.ToString());
        Assert.Equal(1, _started);
        Assert.False(secondTask.IsCompleted);

        // The slot is freed when the first response completes; then the queued request runs.
        _release.SetResult();
        await firstTask;
        Assert.False(secondTask.IsCompleted);
        await first.Response.CompleteAsync();
        await secondTask.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(2, _started);
        Assert.Equal(StatusCodes.Status200OK, second.Context.Response.StatusCode);
    }

    [Fact]
    public async Task AQueuedRequestWhoseClientLeavesEndsWithoutRunning()
    {
        var middleware = new RequestThrottlingMiddleware(async _ =>
        {
            Interlocked.Increment(ref _started);
            await _release.Task;
        }, _service, new Lifetime());

        var first = NewContext();
        _ = middleware.Invoke(first.Context, new NoUser());
        using var abort = new CancellationTokenSource();
        var queued = NewContext(abort.Token);
        var queuedTask = middleware.Invoke(queued.Context, new NoUser());

        abort.Cancel();
        await queuedTask.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(1, _started);
        Assert.Equal(StatusCodes.Status200OK, queued.Context.Response.StatusCode);
        _release.SetResult();
    }

    private static GlobalAppSettings Settings(Dictionary<string, object> throttling)
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.FromObject(new Dictionary<string, object>
        {
            ["web"] = new Dictionary<string, object> { ["throttling"] = throttling },
        })));
        return appSettings;
    }

    private static (HttpContext Context, CompletingResponseFeature Response) NewContext(CancellationToken aborted = default)
    {
        var response = new CompletingResponseFeature();
        var features = new FeatureCollection();
        features.Set<IHttpRequestFeature>(new HttpRequestFeature { Method = "GET", Path = "/api/timelines" });
        features.Set<IHttpResponseFeature>(response);
        features.Set<IHttpResponseBodyFeature>(new StreamResponseBodyFeature(Stream.Null));
        features.Set<IHttpRequestLifetimeFeature>(new HttpRequestLifetimeFeature { RequestAborted = aborted });
        return (new DefaultHttpContext(features), response);
    }

    /// <summary>Runs the response's completion callbacks when asked, as the server does after sending it.</summary>
    private sealed class CompletingResponseFeature : HttpResponseFeature
    {
        private readonly List<(Func<object, Task> Callback, object State)> _completed = new();

        public override void OnCompleted(Func<object, Task> callback, object state) => _completed.Add((callback, state));

        public async Task CompleteAsync()
        {
            foreach (var (callback, state) in _completed)
                await callback(state);
        }
    }

    private sealed class NoUser : IUserAccessor
    {
        public ServerUser User => throw new InvalidOperationException("No user.");

        public bool HasValue => false;
    }

    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;

        public CancellationToken ApplicationStopping => CancellationToken.None;

        public CancellationToken ApplicationStopped => CancellationToken.None;

        public void StopApplication()
        {
        }
    }
}
