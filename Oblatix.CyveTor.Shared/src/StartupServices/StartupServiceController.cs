using System.Diagnostics;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// Starts the registered startup services one after another, in the order of the registry, and
/// stops the started ones in the reverse order. A service that throws or reports Failed is logged
/// and startup goes on with the next one, so the server keeps serving; WaitNext ends the startup
/// at that service.
/// </summary>
public class StartupServiceController
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly List<IStartupService> _startedServices = new();
    private readonly List<StartupServiceResult> _results = new();
    private readonly object _lock = new();

    public StartupServiceController(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    /// <summary>
    /// The outcome of each service that startup reached, in start order.
    /// </summary>
    public IReadOnlyList<StartupServiceResult> Results
    {
        get { lock (_lock) return _results.ToArray(); }
    }

    public async Task<StartupServiceStartResult> StartAllServicesAsync(IStartupServiceRegistry registry, CancellationToken cancellationToken = default)
    {
        var logger = CreateLogger();
        var serviceTypes = registry.ServiceTypes;
        logger.LogInformation("Starting {Count} startup services", serviceTypes.Count);

        for (var i = 0; i < serviceTypes.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var serviceType = serviceTypes[i];
            var stopwatch = Stopwatch.StartNew();
            StartupServiceStartResult result;
            Exception? error = null;
            logger.LogInformation("Startup service {Index}/{Count} {Service} starting", i + 1, serviceTypes.Count, serviceType.Name);
            try
            {
                var service = CreateService(serviceType);
                lock (_lock) _startedServices.Add(service);
                result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                error = ex;
                result = StartupServiceStartResult.Failed;
            }

            lock (_lock) _results.Add(new StartupServiceResult(serviceType, result, stopwatch.Elapsed, error));

            if (result == StartupServiceStartResult.Failed)
                logger.LogError(error, "Startup service {Service} failed after {Elapsed} ms; the server goes on without it", serviceType.Name, stopwatch.ElapsedMilliseconds);
            else
                logger.LogInformation("Startup service {Service}: {Result} ({Elapsed} ms)", serviceType.Name, result, stopwatch.ElapsedMilliseconds);

            if (result == StartupServiceStartResult.WaitNext)
            {
                logger.LogInformation("Startup stops after {Service}", serviceType.Name);
                return StartupServiceStartResult.WaitNext;
            }
        }

        logger.LogInformation("Startup services started");
        return StartupServiceStartResult.Completed;
    }

    /// <summary>
    /// Stops the started services in the reverse order; each gets at most the timeout, and an
    /// error in one does not keep the others from stopping.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var logger = CreateLogger();
        IStartupService[] services;
        lock (_lock)
        {
            services = _startedServices.AsEnumerable().Reverse().ToArray();
            _startedServices.Clear();
        }

        foreach (var service in services)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                await service.StopAsync(timeoutSource.Token).WaitAsync(timeoutSource.Token).ConfigureAwait(false);
                logger.LogInformation("Startup service {Service} stopped", service.GetType().Name);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning("Startup service {Service} did not stop within {Timeout}", service.GetType().Name, timeout);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Startup service {Service} failed to stop", service.GetType().Name);
            }
        }
    }

    private IStartupService CreateService(Type serviceType)
    {
        // Registered services come from the container; the others are built from it.
        if (_lifetimeScope.TryResolve(serviceType, out var registered))
            return (IStartupService)registered;
        return (IStartupService)ActivatorUtilities.CreateInstance(new AutofacServiceProvider(_lifetimeScope), serviceType);
    }

    private ILogger CreateLogger() =>
        _lifetimeScope.ResolveOptional<ILoggerFactory>()?.CreateLogger<StartupServiceController>()
        ?? (ILogger)NullLogger.Instance;
}

public record StartupServiceResult(Type ServiceType, StartupServiceStartResult Result, TimeSpan Elapsed, Exception? Error);
