using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Screenshots.Storage.FileSystem;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;
using Xunit;

namespace CyveTor.Tests.Screenshots;

public sealed class ScreenshotCaptureFileTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cyvetor-screenshots-" + Guid.NewGuid().ToString("N"));
    private readonly ScreenshotStorageService _storageService = new();
    private readonly ScreenshotCaptureFileService _fileService;
    private readonly ScreenshotCaptureDirectoryService _directoryService;
    private readonly ScreenshotDeviceService _deviceService;
    private readonly SkiaImageServiceProvider _images = new();

    public ScreenshotCaptureFileTests()
    {
        var provider = new LocalDiskScreenshotStorageProvider(_root);
        _deviceService = new ScreenshotDeviceService(provider, NullLogger<ScreenshotDeviceService>.Instance);
        _directoryService = new ScreenshotCaptureDirectoryService(provider);
        _fileService = new ScreenshotCaptureFileService(provider, _deviceService, _directoryService, _images, NullLogger<ScreenshotCaptureFileService>.Instance);
    }

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task UploadedScreenshotIsFoundByItsUrlNameListedThumbnailedAndDeleted()
    {
        // As the client uploads it: POST api/screenshots/{environmentId}?time=...&width&height&sequence, image/png.
        var time = new DateTimeOffset(2026, 12, 13, 23, 30, 15, 123, TimeSpan.FromHours(-5));
        var file = _storageService.CreateCaptureFile(7, "storage-1", time, 1920, 1080, 42, true, ".png");
        using (var body = new MemoryStream(_images.CreateRectangle(1920, 1080, "3366CC")))
            await _fileService.SaveScreenshotAsync(body, file, CancellationToken.None);

        // The URL carries the name; the name alone leads back to the stored file.
        var urlName = file.CaptureFileName + file.FileExtension;
        Assert.True(CaptureFileHelper.TryParseFileName(urlName, out var parsedTime, out var width, out var height, out var sequence, out var applicationChanged, out var extension, out var isThumbnail));
        Assert.Equal(time, parsedTime);
        Assert.Equal(time.Offset, parsedTime.Offset);
        Assert.Equal((1920, 1080, 42L, true, ".png", false), (width, height, sequence, applicationChanged, extension, isThumbnail));
        var stored = await _fileService.GetScreenshotAsync(7, "storage-1", parsedTime.Date, urlName, CancellationToken.None);
        Assert.NotNull(stored);

        // The range is the client's local clock, end excluded.
        Assert.Single(await _fileService.GetScreenshotsInRangeAsync(7, "storage-1", time.DateTime, time.DateTime.AddMilliseconds(1)));
        Assert.Empty(await _fileService.GetScreenshotsInRangeAsync(7, "storage-1", time.DateTime.AddDays(-1), time.DateTime));

        Assert.False(await _fileService.ThumbnailExistsAsync(file, CancellationToken.None));
        Assert.True(await _fileService.EnsureThumbnailExistsAsync(new CaptureFile(file.Key), CancellationToken.None));
        var thumbnail = await _fileService.GetScreenshotAsync(7, "storage-1", parsedTime.Date, file.ThumbnailFileName + file.FileExtension, CancellationToken.None);
        await using (var stream = await _fileService.OpenDownloadScreenshotStreamAsync(thumbnail!.Path, CancellationToken.None))
        {
            using var bitmap = SkiaSharp.SKBitmap.Decode(stream);
            Assert.Equal((320, 180), (bitmap.Width, bitmap.Height));
        }

        await _fileService.DeleteCaptureFileAsync(file, ScreenshotDeleteReason.User, CancellationToken.None);
        Assert.Null(await _fileService.GetScreenshotAsync(7, "storage-1", parsedTime.Date, urlName, CancellationToken.None));
        Assert.False(await _fileService.ThumbnailExistsAsync(file, CancellationToken.None));
    }

    [Fact]
    public async Task DayFoldersReportTheirSequenceRangeAndIgnoreOtherFiles()
    {
        var day = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        foreach (var (minutes, sequence) in new[] { (0, 100L), (1, 150L), (2, 199L) })
            await SaveAsync(_storageService.CreateCaptureFile(1, "s", day.AddMinutes(minutes), null, null, sequence, null, ".jpeg"));
        await SaveAsync(_storageService.CreateCaptureFile(1, "s", day.AddDays(1), null, null, null, null, ".jpeg"));
        File.WriteAllText(Path.Combine(_root, "1", "s", "2026-12-01", "notes.txt"), "x");

        var ranges = await _directoryService.GetFoldersWithRangesAsync(_deviceService.BuildDevice(1, "s"));

        var range = Assert.Single(ranges);
        Assert.Equal((new DateTime(2026, 12, 1), 100L, 199L), (range.captureDirectory.Date, range.start, range.to));
        Assert.Equal(3, (await _directoryService.GetScreenshotsAsync(range.captureDirectory)).Length);
    }

    [Theory]
    [InlineData("20261213T101530123+0100_-x-_s-_a-.jpeg", true)]
    [InlineData("20261213T101530123+0100_1x2_s3_a0_thumb.webp", true)]
    [InlineData("20261213T101530123+0100_1x2_s3_a0", false)]
    [InlineData("20261213T101530123_1x2_s3_a0.png", false)]
    [InlineData("20261213T101530123+0100_1x2_3_a0.png", false)]
    [InlineData("../20261213T101530123+0100_1x2_s3_a0.png", false)]
    public void FileNamesOfOtherFormsAreRefused(string name, bool valid)
    {
        Assert.Equal(valid, CaptureFileHelper.TryParseFileName(name, out _, out _, out _, out _, out _, out _, out _));
    }

    private async Task SaveAsync(CaptureFile file)
    {
        using var content = new MemoryStream([1, 2, 3]);
        await _fileService.SaveScreenshotAsync(content, file, CancellationToken.None);
    }
}
