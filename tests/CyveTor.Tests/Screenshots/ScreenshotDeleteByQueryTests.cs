using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Screenshots.ScreenshotsDeleteRequestHandling;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Screenshots.Storage.FileSystem;
using Oblatix.CyveTor.Shared.StoredRequests;
using Xunit;

namespace CyveTor.Tests.Screenshots;

/// <summary>
/// DELETE api/screenshots/{environmentId}/byquery only stores the request; the stored request
/// processor then runs it through the mediator and the capture files go.
/// </summary>
public sealed class ScreenshotDeleteByQueryTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cyvetor-deletequery-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task StoredDeletionRemovesListedSequencesAndAllUpToToSequence()
    {
        var builder = new ContainerBuilder();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterInstance(new LocalDiskScreenshotStorageProvider(Path.Combine(_root, "screenshots"))).As<IScreenshotStorageProvider>();
        builder.RegisterType<SkiaImageServiceProvider>().As<IImageServiceProvider>();
        builder.RegisterType<ScreenshotStorageService>();
        builder.RegisterType<ScreenshotDeviceService>();
        builder.RegisterType<ScreenshotCaptureDirectoryService>();
        builder.RegisterType<ScreenshotCaptureFileService>();
        builder.RegisterType<ScreenshotDeviceCacheReader>().As<IScreenshotDeviceCacheReader>();
        builder.RegisterInstance(new StoredRequestDatabase(() => Path.Combine(_root, "requests")));
        builder.RegisterType<StoredRequestProcessor>().SingleInstance();
        builder.RegisterInstance(new ScreenshotsDatabase(null!));
        builder.RegisterType<ScreenshotsDeleteService>();
        builder.RegisterType<DeleteScreenshotsRequestHandler>().As<IRequestHandler<DeleteScreenshotsRequest, Oblatix.CyveTor.Shared.Unit>>();
        builder.RegisterType<Mediator>().As<IMediator>();
        await using var container = builder.Build();

        var storage = container.Resolve<ScreenshotStorageService>();
        var files = container.Resolve<ScreenshotCaptureFileService>();
        var start = new DateTimeOffset(2026, 12, 11, 8, 0, 0, TimeSpan.FromHours(1));
        foreach (var (day, sequence) in new[] { (0, 100L), (0, 150L), (0, 199L), (1, 300L), (1, 301L) })
        {
            using var content = new MemoryStream([1, 2]);
            await files.SaveScreenshotAsync(content, storage.CreateCaptureFile(3, "env-storage", start.AddDays(day).AddMinutes(sequence), 800, 600, sequence, false, ".jpeg"), CancellationToken.None);
        }

        await container.Resolve<ScreenshotsDeleteService>().MarkScreenshotsForDeletionAsync(3, "env-storage", [300], 150, ScreenshotDeleteReason.Manual, CancellationToken.None);
        var left = await files.GetScreenshotsInRangeAsync(3, "env-storage", start.DateTime.AddDays(-1), start.DateTime.AddDays(3));
        Assert.Equal(5, left.Length);

        Assert.Equal(1, await container.Resolve<StoredRequestProcessor>().ProcessPendingAsync(CancellationToken.None));

        left = await files.GetScreenshotsInRangeAsync(3, "env-storage", start.DateTime.AddDays(-1), start.DateTime.AddDays(3));
        Assert.Equal([199L, 301L], left.Select(f => f.Key.Sequence!.Value));
        Assert.Empty(await container.Resolve<StoredRequestDatabase>().GetAllAsync(CancellationToken.None));
    }
}
