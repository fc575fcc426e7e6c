using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Storage.FileSystem;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The screenshot storage of the setup wizard's container, where no startup service chooses one:
/// the local folder of the settings ("screenshots.dir" or the data folder's "Screenshots").
/// </summary>
public class SetupScreenshotStorageProvider : LocalDiskScreenshotStorageProvider
{
    public SetupScreenshotStorageProvider(GlobalAppSettings appSettings)
        : base(appSettings)
    {
    }
}
