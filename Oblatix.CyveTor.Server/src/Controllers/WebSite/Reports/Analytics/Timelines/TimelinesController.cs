/*
 * Exposes timeline analytics endpoints under ui-api/analytics/timelines, and every one requires an
 * authorized user. Most actions pass their arguments straight to TimelinesControllerService.
 * Screenshot actions also hand it ScreenshotsControllerHelper methods as delegates, while the
 * download action calls the helper directly. Both activity actions catch any exception, log it and
 * return a GetActivitiesError object in place of the result, so callers must tell the two response
 * shapes apart. Global app settings are read only to shift the day window for activity updates.
 */
using Oblatix.CyveTor.Server.Controllers.Shared;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

[Route("ui-api/analytics/timelines")]
public class TimelinesController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ScreenshotsControllerHelper _screenshotsControllerHelper;
    private readonly TagEditorService _tagEditorService;
    private readonly TimelinesControllerService _timelinesControllerService;
    private readonly ILogger<TimelinesController> _logger;

    public TimelinesController(
        GlobalAppSettings globalAppSettings,
        ScreenshotsControllerHelper screenshotsControllerHelper,
        TagEditorService tagEditorService,
        TimelinesControllerService timelinesControllerService,
        ILogger<TimelinesController> logger)
    {
        this._globalAppSettings = globalAppSettings;
        this._screenshotsControllerHelper = screenshotsControllerHelper;
        this._tagEditorService = tagEditorService;
        this._timelinesControllerService = timelinesControllerService;
        this._logger = logger;
    }

    [HttpGet]
    [Route("getTimelines")]
    [Authorize]
    public async Task<TimelinesResult> GetTimelines(string[] timelineTypes, int? teamId, string[] userIds, DateOnly date, CancellationToken cancellationToken)
    {
        TimelinesResult timelines = await _timelinesControllerService.GetTimelines(timelineTypes, teamId, userIds, date, cancellationToken);
        return timelines;
    }

    [HttpGet]
    [Route("getActivityUpdates")]
    [Authorize]
    public async Task<object> GetActivityUpdates(string timelineKey, DateOnly date, string lastChange, CancellationToken cancellationToken)
    {
        try
        {
            // The window starts at the date's start plus the day start shift from the current
            // settings snapshot and ends one day later. With a four-hour shift it runs from 04:00
            // to 04:00 the next day.
            var startDateTime = date.ToDate().StartDateTime().Add(_globalAppSettings.GetSnapshot().GetDayStartShift());
            DateTime endDateTime = startDateTime.AddDays(1);

            ActivityUpdateModel activityUpdateModel = await _timelinesControllerService.GetActivityUpdates(timelineKey, startDateTime, endDateTime, lastChange, cancellationToken);
            return activityUpdateModel;
        }
        catch (Exception ex)
        {
            // Failures are logged at information level and become an error object holding the
            // message and a URL built by Urls.Message. Because the action returns object, the
            // response still carries a success status.
            _logger.LogInformation(ex, "Error getting activity updates for timeline with key " + timelineKey);
            var result = new GetActivitiesError(ex.Message, Urls.Message(ex.Message, UrlMessageType.Error));
            return result;
        }
    }

    [HttpGet]
    [Route("getActivities")]
    [Authorize]
    public async Task<object> GetActivities(string timelineKey, DateOnly date, string lastChange, string cacheId, CancellationToken cancellationToken)
    {
        try
        {
            // The date goes to the service as is, unlike getActivityUpdates, which builds its own
            // time window first.
            TimelineDetailsViewModel result = await _timelinesControllerService.GetActivities(timelineKey, date, lastChange, cacheId, cancellationToken);
            return result;
        }
        catch (Exception ex)
        {
            // Same error handling as getActivityUpdates.
            _logger.LogInformation(ex, "Error getting activities for timeline with key " + timelineKey);
            var result = new GetActivitiesError(ex.Message, Urls.Message(ex.Message, UrlMessageType.Error));
            return result;
        }
    }

    [HttpGet]
    [Route("getTimelinesForEnvironment")]
    [Authorize]
    public async Task<PersonalTimelinesResult> GetTimelinesForEnvironment(string environmentId, CancellationToken cancellationToken)
    {
        PersonalTimelinesResult result = await _timelinesControllerService.GetTimelinesForEnvironment(environmentId, cancellationToken);
        return result;
    }

    [HttpGet]
    [Route("getScreenshotsForDay")]
    [Authorize]
    public async Task<ActionResult<ScreenshotListModel>> GetScreenshotsForDay(string environmentId, long from, long to, int offset, string updatedAfterTimestamp, CancellationToken cancellationToken)
    {
        // A zero bound becomes null, leaving that end open; nonzero values are converted with the
        // given offset. from=0 and to=0 leave both ends open.
        var toDateTime = to != 0 ? JsonHelper.FromJsonDateTime(to, offset) : (DateTimeOffset?)null;
        var fromDateTime = from != 0 ? JsonHelper.FromJsonDateTime(from, offset) : (DateTimeOffset?)null;

        // The helper's GetScreenshots method is handed to the service as a delegate together with
        // the optional bounds.
        var result = await _timelinesControllerService.GetScreenshotsForDay(environmentId, fromDateTime, toDateTime,
            updatedAfterTimestamp, _screenshotsControllerHelper.GetScreenshots, cancellationToken);
        return result;
    }

    [HttpGet]
    [Route("generateThumbnails")]
    [Authorize]
    public async Task<ActionResult<ScreenshotListModel>> GenerateThumbnails(string urls, string environmentId, CancellationToken cancellationToken)
    {
        // The raw urls string and the helper's GenerateThumbnail method go to the service
        // unchanged.
        ActionResult<ScreenshotListModel> result =
            await _timelinesControllerService.GenerateThumbnails(urls, environmentId, _screenshotsControllerHelper.GenerateThumbnail, cancellationToken);
        return result;
    }

    [HttpPost]
    [Route("deleteScreenshot")]
    [Authorize]
    public async Task<IActionResult> DeleteScreenshot([FromBody] DeleteThumbnailViewModel requestData, CancellationToken cancellationToken)
    {
        var result = await _timelinesControllerService.DeleteScreenshot(requestData, cancellationToken);
        return result;
    }

    [HttpPost]
    [Route("deleteScreenshotsInRange")]
    [Authorize]
    public async Task<IActionResult> DeleteScreenshotsInRange([FromBody] DeleteInRangeDto deleteScreenshotsDto, CancellationToken cancellationToken)
    {
        var result = await _timelinesControllerService.DeleteScreenshotsInRange(deleteScreenshotsDto, cancellationToken);
        return result;
    }

    [HttpPost]
    [Route("deleteForTimeline")]
    [Authorize]
    public async Task<TimelineLastChangeViewModel[]> DeleteForTimelineAsync([FromBody] DeleteInRangeDto deleteTimelineActivitiesDto, CancellationToken cancellationToken)
    {
        // Returns the service's array of timeline keys with their last-change values after the
        // deletion.
        TimelineLastChangeViewModel[] result = await _timelinesControllerService.DeleteForTimelineAsync(deleteTimelineActivitiesDto, cancellationToken);
        return result;
    }

    [HttpGet]
    [Route("download")]
    [Authorize]
    public async Task<IActionResult> Get(string url, string environmentId, string fileName, CancellationToken cancellationToken)
    {
        // Only the file name is used: the query string is cut off first, then the path, so
        // path/shot.png?v=2 looks up shot.png.
        var result = await _screenshotsControllerHelper.GetImageStream(environmentId, Path.GetFileName(url.Split('?')[0]), cancellationToken);

        // An error is returned only when it has both a message and a status code; an error lacking
        // either falls through to the stream check.
        if (!string.IsNullOrEmpty(result.Error?.ErrorMessage) && result.Error.StatusCode != null)
            return StatusCode((int)result.Error.StatusCode, result.Error.ErrorMessage);

        // A missing stream without a usable error becomes 404.
        if (result.ImageStream == null)
            return NotFound();

        // An attachment disposition makes the browser save the image under the caller-supplied
        // fileName instead of showing it.
        Response.Headers.Append("Content-Disposition", $"attachment; filename={fileName};");
        // The stream is sent as it is, and the content type is built from the stored extension.
        return File(result.ImageStream, "image/" + result.Extension);
    }
}
