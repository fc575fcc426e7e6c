/*
 * Builds screenshot list responses for one environment. The screenshots are passed in already
 * converted; these factories only attach the environment id and links.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Screenshots;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3ScreenshotListResource
{
    public string? EnvironmentId { get; set; }

    public V3ScreenshotResource[]? Screenshots { get; set; }

    public V3Link[]? Links { get; set; }

    /// <summary>
    /// Returns the self link, an updates link built from `timestamp`, and a thumbnail-generation
    /// link, all for `document.EnvironmentId`. The `!` marks the assumption that the document's
    /// environment id is set.
    /// </summary>
    public static V3ScreenshotListResource CreateListScreenshots(
        IUris uris,
        ScreenshotDocument document,
        V3ScreenshotResource[] screenshots,
        string timestamp)
    {
        return new()
        {
            EnvironmentId = document.EnvironmentId,
            Screenshots = screenshots,
            Links =
            [
                V3Link.Create("self", uris.ListScreenshots(document.EnvironmentId!)),
                V3Link.Create("cyvetor/listscreenshotsupdates", uris.ListScreenshotsUpdates(document.EnvironmentId!, timestamp)),
                V3Link.Create("cyvetor/generatescreenshotthumbnails", uris.GenerateScreenshotThumbnails(document.EnvironmentId!)),
            ]
        };
    }

    /// <summary>
    /// Only a self link is added, and it points at the thumbnail-generation URI rather than the
    /// list URI.
    /// </summary>
    public static V3ScreenshotListResource CreateGenerateThumbnails(
        IUris uris,
        ScreenshotDocument document,
        V3ScreenshotResource[] screenshots)
    {
        return new()
        {
            EnvironmentId = document.EnvironmentId,
            Screenshots = screenshots,
            Links =
            [
                V3Link.Create("self", uris.GenerateScreenshotThumbnails(document.EnvironmentId!)),
            ]
        };
    }
}
