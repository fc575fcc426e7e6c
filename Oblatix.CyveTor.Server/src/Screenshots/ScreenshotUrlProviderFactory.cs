/*
 * Hands out the single injected ScreenshotUrlProvider as IScreenshotUrlProvider, and every call
 * returns that same instance.
 */
namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotUrlProviderFactory
{
    private readonly ScreenshotUrlProvider _screenshotUrlProvider;

    public ScreenshotUrlProviderFactory(ScreenshotUrlProvider screenshotUrlProvider)
    {
        _screenshotUrlProvider = screenshotUrlProvider;
    }

    public IScreenshotUrlProvider GetScreenshotUrlProvider()
    {
        return _screenshotUrlProvider;
    }
}
