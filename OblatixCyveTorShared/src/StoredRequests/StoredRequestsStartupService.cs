using Autofac;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// Runs the stored requests every minute, oldest first, each in its own scope. A request that
/// succeeds is deleted; one that fails is kept with its error and tried again, up to MaxAttempts.
/// </summary>
public class StoredRequestsStartupService : IStartupService
{
    public const int MaxAttempts = 10;
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly StoredRequestDatabase _database;
    private readonly ILifetimeScope _scope;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public StoredRequestsStartupService(StoredRequestDatabase database, ILifetimeScope scope)
    {
        _database = database;
        _scope = scope;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _stop = new CancellationTokenSource();
        var stopToken = _stop.Token;
        _loop = Task.Run(async () =>
        {
            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    await RunPendingAsync(stopToken).ConfigureAwait(false);
                    await Task.Delay(Interval, stopToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }, CancellationToken.None);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stop?.Cancel();
        if (_loop != null)
            await _loop.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs every stored request once; returns how many succeeded.
    /// </summary>
    public async Task<int> RunPendingAsync(CancellationToken cancellationToken)
    {
        var succeeded = 0;
        foreach (var stored in await _database.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await using var scope = _scope.BeginLifetimeScope();
                await scope.Resolve<IMediator>().SendAsync(stored.GetRequest(), cancellationToken).ConfigureAwait(false);
                await _database.DeleteAsync(stored, cancellationToken).ConfigureAwait(false);
                succeeded++;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                stored.Attempts++;
                stored.LastError = ex.Message;
                if (stored.Attempts >= MaxAttempts)
                {
                    ApplicationLog.WriteError($"Stored request {stored.Id} ({stored.RequestType}) failed {stored.Attempts} times and is dropped: {ex}");
                    await _database.DeleteAsync(stored, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _database.UpdateAsync(stored, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        return succeeded;
    }
}
