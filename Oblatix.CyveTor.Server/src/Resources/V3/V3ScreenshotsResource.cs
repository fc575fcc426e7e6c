/*
 * Builds the screenshot settings response and per-environment entries. `Enabled` and `KeepDays`
 * come from `ScreenshotsSettings`, while blur, size, quality and interval come from separate
 * arguments. Each `SequenceWithEnvironment` becomes a `V3ScreenshotEnvironment` whose links depend
 * on whether the caller owns that environment, so owners get extra write links.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared.Screenshots.Settings;

namespace Oblatix.CyveTor.Server.Resources.V3;

/// <summary>
/// Per-environment entry holding the environment id, its nullable `Sequence`, and the links from
/// `CreateLinks`.
/// </summary>
public class V3ScreenshotEnvironment
{
    public string? EnvironmentId { get; set; }

    public long? Sequence { get; set; }

    public V3Link[]? Links { get; set; }

    public static V3ScreenshotEnvironment Create(string environmentId, long? sequence, V3Link[] links)
    {
        return new()
        {
            EnvironmentId = environmentId,
            Sequence = sequence,
            Links = links,
        };
    }
}

public class V3ScreenshotsResource
{
    public bool Enabled { get; set; }

    public bool Blur { get; set; }

    public int? KeepDays { get; set; }

    public int? MaxScreenshotSize { get; set; }

    public int? Quality { get; set; }

    public int? MinInterval { get; set; }

    /// <summary>
    /// Holds only the self link to the screenshots root.
    /// </summary>
    public V3Link[]? Links { get; set; }

    public V3ScreenshotEnvironment[]? Environments { get; set; }

    public static V3ScreenshotsResource Create(
            IUris uris,
            ScreenshotsSettings screenshotsSettings,
            bool blur,
            int? maxScreenshotSize,
            int? quality,
            int? minInterval,
            SequenceWithEnvironment[]? sequencesByEnvironmentId)
    {
        var x = new V3ScreenshotsResource();
        x.Enabled = screenshotsSettings.Enabled;
        x.KeepDays = screenshotsSettings.KeepDays;
        x.Blur = blur;
        x.MaxScreenshotSize = maxScreenshotSize;
        x.Quality = quality;
        x.MinInterval = minInterval;
        x.Links = new[]
        {
            V3Link.Create("self", uris.Screenshots())
        };

        // When `sequencesByEnvironmentId` is null, `Environments` stays null rather than becoming
        // an empty array.
        x.Environments = sequencesByEnvironmentId?
            .Select(s => V3ScreenshotEnvironment.Create(s.EnvironmentId, s.Sequence, CreateLinks(uris, s.EnvironmentId, s.IsOwner).ToArray())).ToArray();

        return x;
    }

    /// <summary>
    /// A non-owner gets three links: self, list and thumbnail generation. An owner gets five, with
    /// add and delete-by-query inserted after self.
    /// </summary>
    private static IEnumerable<V3Link> CreateLinks(IUris uris, string environmentId, bool isOwner)
    {
        yield return V3Link.Create("self", uris.ScreenshotsEnvironment(environmentId));

        if (isOwner)
        {
            // The add relation reuses the same environment URI as self. The two links differ only
            // in their relation name.
            yield return V3Link.Create("cyvetor/addscreenshot", uris.ScreenshotsEnvironment(environmentId));
            yield return V3Link.Create("cyvetor/deletescreenshotsbyquery", uris.ScreenshotsByQuery(environmentId));
        }

        yield return V3Link.Create("cyvetor/listscreenshots", uris.ListScreenshots(environmentId));
        yield return V3Link.Create("cyvetor/generatescreenshotthumbnails", uris.GenerateScreenshotThumbnails(environmentId));
    }
}
