using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.FileSystem;
using Oblatix.CyveTor.Shared.StoredRequests;
using Xunit;

namespace CyveTor.Tests.Screenshots;

public sealed class ScreenshotRetentionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cyvetor-retention-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData(3, new[] { "2026-12-10", "2026-12-13" })]
    [InlineData(0, new[] { "2026-12-09", "2026-12-10", "2026-12-13" })]
    [InlineData(null, new[] { "2026-12-09", "2026-12-10", "2026-12-13" })]
    public async Task DayFoldersOlderThanKeepDaysAreDeleted(int? keepDays, string[] kept)
    {
        var settings = new GlobalAppSettings();
        settings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("screenshots.keepDays", keepDays)));
        var provider = new LocalDiskScreenshotStorageProvider(_root);
        var devices = new ScreenshotDeviceService(provider, NullLogger<ScreenshotDeviceService>.Instance);
        var directories = new ScreenshotCaptureDirectoryService(provider);
        var files = new ScreenshotCaptureFileService(provider, devices, directories, new SkiaImageServiceProvider(), NullLogger<ScreenshotCaptureFileService>.Instance);
        foreach (var day in new[] { 9, 10, 13 })
        {
            using var content = new MemoryStream([1]);
            var file = new ScreenshotStorageService().CreateCaptureFile(5, "device", new DateTimeOffset(2026, 12, day, 23, 59, 0, TimeSpan.FromHours(2)), 10, 10, day, false, ".jpeg");
            await files.SaveScreenshotAsync(content, file, CancellationToken.None);
        }

        using var container = new ContainerBuilder().Build();
        var service = new ScreenshotStorageStartupService(settings, devices, directories, provider,
            new StoredRequestProcessor(new StoredRequestDatabase(() => Path.Combine(_root, "requests")), container, NullLogger<StoredRequestProcessor>.Instance),
            NullLogger<ScreenshotStorageStartupService>.Instance);

        await service.DeleteExpiredScreenshotsAsync(new DateTime(2026, 12, 13, 0, 30, 0), CancellationToken.None);

        var folders = await directories.GetFoldersAsync(devices.BuildDevice(5, "device"));
        Assert.Equal(kept, folders.Select(f => f.Date.ToString("yyyy-MM-dd")));
    }
}
