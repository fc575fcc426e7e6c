using Autofac;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.FileSystem;

namespace Oblatix.CyveTor.Shared.Screenshots;

/// <summary>
/// The screenshot storage. The services use IScreenshotStorageProvider, which is the selector of
/// the storage chosen at startup; each storage is registered under its name ("LocalDisk" here,
/// others by the screenshot storage plugins). The setup wizard's container registers its own
/// IScreenshotStorageProvider after this.
/// </summary>
public class ScreenshotsStorageModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LocalDiskScreenshotStorageProvider>()
            .UsingConstructor(typeof(AppSettings.GlobalAppSettings))
            .Keyed<IScreenshotStorageProvider>(LocalDiskScreenshotStorageProvider.ProviderName)
            .SingleInstance();
        builder.RegisterType<ScreenshotStorageProviderSelector>().AsSelf().As<IScreenshotStorageProvider>().SingleInstance();

        builder.RegisterType<ScreenshotStorageService>().SingleInstance();
        builder.RegisterType<ScreenshotUserService>().SingleInstance();
        builder.RegisterType<ScreenshotDeviceService>().SingleInstance();
        builder.RegisterType<ScreenshotCaptureDirectoryService>().SingleInstance();
        builder.RegisterType<ScreenshotCaptureFileService>().SingleInstance();
        builder.RegisterType<ScreenshotDeviceCacheReader>().As<IScreenshotDeviceCacheReader>().SingleInstance();
        builder.RegisterType<SkiaImageServiceProvider>().As<IImageServiceProvider>().SingleInstance();

        builder.RegisterType<ScreenshotStorageConfigurationService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageStartupService>().SingleInstance();
    }
}
