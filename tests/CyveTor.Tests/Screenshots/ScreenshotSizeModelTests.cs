using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Xunit;

namespace CyveTor.Tests.Screenshots;

public class ScreenshotSizeModelTests
{
    [Theory]
    [InlineData(1920, 1080, 320, 180)]
    [InlineData(1080, 1920, 101, 180)]
    [InlineData(3840, 1080, 320, 90)]
    [InlineData(100, 50, 100, 50)]
    [InlineData(null, 90, 320, 90)]
    public void ThumbnailSizeFitsTheBoxWithoutEnlargingSmallScreenshots(int? width, int? height, int expectedWidth, int expectedHeight)
    {
        var size = ScreenshotSizeModel.GetScreenshotSize(width, height);

        Assert.Equal((expectedWidth, expectedHeight), (size.Width, size.Height));
    }
}
