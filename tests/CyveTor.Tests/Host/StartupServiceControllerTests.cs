using Autofac;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Shared.StartupServices;
using Xunit;

namespace CyveTor.Tests.Host;

public class StartupServiceControllerTests
{
    [Fact]
    public async Task ServicesStartInOrderAndAFailingOneDoesNotStopTheOthers()
    {
        var (controller, log) = Create(new ServerStartupArguments([]));
        var registry = new StartupServiceRegistry()
            .Add<First>()
            .Add<Throwing>()
            .Add<ReportingFailed>()
            .Add<ServerDatabaseInitializationService>()
            .Add<Last>();

        var result = await controller.StartAllServicesAsync(registry);

        Assert.Equal(StartupServiceStartResult.Completed, result);
        Assert.Equal(["start First", "start Throwing", "start ReportingFailed", "start Last"], log);
        Assert.Equal(
            [StartupServiceStartResult.Started, StartupServiceStartResult.Failed, StartupServiceStartResult.Failed, StartupServiceStartResult.Initialized, StartupServiceStartResult.Started],
            controller.Results.Select(r => r.Result));
        Assert.IsType<InvalidOperationException>(controller.Results[1].Error);
    }

    [Fact]
    public async Task InitDbStopsTheStartupAtTheDatabaseInitialization()
    {
        var (controller, log) = Create(new ServerStartupArguments(["initdb"]));
        var registry = new StartupServiceRegistry()
            .Add<First>()
            .Add<ServerDatabaseInitializationService>()
            .Add<Last>();

        var result = await controller.StartAllServicesAsync(registry);

        Assert.Equal(StartupServiceStartResult.WaitNext, result);
        Assert.Equal(["start First"], log);
    }

    [Fact]
    public async Task StopStopsTheStartedServicesInReverseOrderEvenWhenOneThrows()
    {
        var (controller, log) = Create(new ServerStartupArguments([]));
        await controller.StartAllServicesAsync(new StartupServiceRegistry().Add<First>().Add<ThrowingOnStop>().Add<Last>());
        log.Clear();

        await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(["stop Last", "stop ThrowingOnStop", "stop First"], log);
    }

    private static (StartupServiceController, List<string>) Create(ServerStartupArguments arguments)
    {
        var log = new List<string>();
        var builder = new ContainerBuilder();
        builder.RegisterInstance(log);
        builder.RegisterInstance(arguments);
        // Registered ones come from the container, the others are built from it.
        builder.RegisterType<First>();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        var container = builder.Build();
        return (container.Resolve<StartupServiceController>(), log);
    }

    public abstract class RecordingService(List<string> log, StartupServiceStartResult result) : IStartupService
    {
        public virtual Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            log.Add("start " + GetType().Name);
            return Task.FromResult(result);
        }

        public virtual Task StopAsync(CancellationToken cancellationToken)
        {
            log.Add("stop " + GetType().Name);
            return Task.CompletedTask;
        }
    }

    public class First(List<string> log) : RecordingService(log, StartupServiceStartResult.Started);

    public class Last(List<string> log) : RecordingService(log, StartupServiceStartResult.Started);

    public class ReportingFailed(List<string> log) : RecordingService(log, StartupServiceStartResult.Failed);

    public class Throwing(List<string> log) : RecordingService(log, StartupServiceStartResult.Started)
    {
        public override async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await base.StartAsync(cancellationToken);
            throw new InvalidOperationException("no storage");
        }
    }

    public class ThrowingOnStop(List<string> log) : RecordingService(log, StartupServiceStartResult.Started)
    {
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
            throw new InvalidOperationException("cannot stop");
        }
    }
}
