/*
 * Serves the small square PNG icon for a report group. A requested colour wins when the group has
 * no icon or the icon hash equals the colour. Otherwise the group is looked up and its stored 16
 * or 32 pixel icon is returned, falling back to the requested colour, then the group's colour,
 * then a shared transparent image.
 */
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

[Route("ui-api/analytics/image")]
public class ImageController : Controller
{
    /// <summary>
    /// 60*60*24*30 = 2,592,000 seconds, the unit ResponseCache's Duration expects.
    /// </summary>
    private const int MaxAge30Days = 60 * 60 * 24 * 30;

    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IImageServiceProvider _imageServiceProvider;
    private readonly TransparentImage _transparentImage;

    public ImageController(IActivityReportDatabase activityReportDatabase, IImageServiceProvider imageServiceProvider, TransparentImage transparentImage)
    {
        _activityReportDatabase = activityReportDatabase;
        _imageServiceProvider = imageServiceProvider;
        _transparentImage = transparentImage;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    [ResponseCache(Duration = MaxAge30Days)] // Cache for 30 days
    public async Task<object> Get([FromQuery] byte groupType, [FromQuery] string displayKey, CancellationToken cancellationToken, [FromQuery] string? iconHash = null, [FromQuery] bool hasIcon = true, [FromQuery] bool small = true, [FromQuery] string? color = null)
    {
        int size = small ? 16 : 32;

        // The colour reaches the image provider without the leading '#'.
        if (color?.StartsWith("#") == true)
        {
            color = color[1..];
        }

        if (color != null && (!hasIcon || iconHash == color))
        {
            // Any exception while drawing the requested colour falls back to the transparent image
            // rather than failing the request.
            try
            {
                return GetFile(CreateColoredImage(size, color));
            }
            catch
            {
                return GetFile(_transparentImage.Get());
            }
        }

        var images = await _activityReportDatabase.GetCommonGroupsAsync((ReportGroupType)groupType, new[] { displayKey }, cancellationToken);

        // SingleOrDefault yields null when nothing matches and throws if the display key matches
        // more than one group.
        var commonGroup = images.SingleOrDefault();

        if (commonGroup == null)
        {
            return GetFile(color != null ? CreateColoredImage(size, color) 
                                         : _transparentImage.Get());
        }

        byte[]? image = small ?  commonGroup.Icon16 
                              : commonGroup.Icon32;

        if (image != null)
        {
            return GetFile(image);
        }

        return GetFile(color != null ? CreateColoredImage(size, color)
                       : commonGroup.Color != null ? CreateColoredImage(size, commonGroup.Color) 
                       : _transparentImage.Get());
    }

    private object GetFile(byte[] image)
    {
        return File(image, MediaTypes.ImagePng);
    }

    /// <summary>
    /// Draws a size-by-size square; a null colour falls back to the fixed "FFFFFF" value.
    /// </summary>
    private byte[] CreateColoredImage(int size, string? color = null)
    {
        return _imageServiceProvider.CreateRectangle(size, size, color ?? "FFFFFF");
    }
}
