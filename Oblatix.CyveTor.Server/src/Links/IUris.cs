namespace Oblatix.CyveTor.Server.Links;

/// <summary>
/// Absolute links to the client API (/api/...), as the API resources hand them out.
/// </summary>
public interface IUris
{
    string Home();
    string Timelines();
    string Token();
    string Environments();
    string Environment(string environmentId);
    string Screenshots();
    string ScreenshotsEnvironment(string environmentId);
    string ScreenshotsByQuery(string environmentId);
    string ListScreenshots(string environmentId);
    string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp);
    string Screenshot(string environmentId, string fileName);
    string GenerateScreenshotThumbnails(string environmentId);
    string Timeline(string timelineKey);
    string TimelineChanges(string timelineKey);
    string TimelineActivities(string timelineKey);
    string TimelineActivityUpdates(string timelineKey);
    string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, Oblatix.CyveTor.Shared.RandomSequence updatedAfterTimestamp);
    string TimelineProperties(string timelineKey);
    string TagCombinationList();
    string ClientState();
    string ClientSettings();
    string AvailableTagcombinationList();
}
