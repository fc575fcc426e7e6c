using System.Threading.Channels;
using Autofac;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// Runs the stored requests through the mediator, one at a time and oldest first: those left from
/// before a restart when it starts, a new one as soon as it is stored, and those that failed again
/// every five minutes. A request that ran is deleted; one that failed stays.
/// </summary>
public class StoredRequestProcessor
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private readonly StoredRequestDatabase _database;
    private readonly ILifetimeScope _lifetimeScope;
    private readonly ILogger<StoredRequestProcessor> _logger;
    private readonly Channel<bool> _signal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public StoredRequestProcessor(StoredRequestDatabase database, ILifetimeScope lifetimeScope, ILogger<StoredRequestProcessor> logger)
    {
        _database = database;
        _lifetimeScope = lifetimeScope;
        _logger = logger;
    }

    public void Start()
    {
        if (_loop is not null)
            return;
        _stop = new CancellationTokenSource();
        _database.Created += OnCreated;
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_stop is null || _loop is null)
            return;
        _database.Created -= OnCreated;
        await _stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs every stored request once; returns how many ran without error.
    /// </summary>
    public async Task<int> ProcessPendingAsync(CancellationToken cancellationToken)
    {
        var done = 0;
        foreach (var storedRequest in await _database.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await using var scope = _lifetimeScope.BeginLifetimeScope();
                await scope.Resolve<IMediator>().SendAsync(storedRequest.GetRequest(), cancellationToken).ConfigureAwait(false);
                await _database.DeleteAsync(storedRequest.Id, CancellationToken.None).ConfigureAwait(false);
                done++;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Stored request {Id} ({Type}) failed; it is tried again later", storedRequest.Id, storedRequest.RequestType);
            }
        }

        return done;
    }

    private void OnCreated(StoredRequest storedRequest) => _signal.Writer.TryWrite(true);

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await ProcessPendingAsync(cancellationToken).ConfigureAwait(false);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                wait.CancelAfter(RetryInterval);
                try
                {
                    await _signal.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Processing stored requests failed");
            }
        }
    }
}
