/*
 * Records that shape tag-editor and screenshot data: the tag editor holds tag combinations with
 * usage figures alongside the tags, and each screenshot entry carries a display size that
 * GetScreenshotSize computes from its stored width and height.
 */
using Oblatix.CyveTor.Shared.Screenshots.Helpers;
using Oblatix.CyveTor.Shared.Screenshots.Image;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines
{
    public record TagEditorData(
        TagEditorTagCombination[] TagCombinations,
        TagEditorTag[] Tags);

    public record TagEditorTagCombination(
        TagEditorTagCombinationsTag Tag,
        double LastUsedTime,
        int NumberOfUses,
        double TotalTime,
        int? CommonId);


    public record TagEditorTagCombinationsTag(
        string Key,
        string TagCombination,
        bool IsBillable,
        string Color,
        byte ReportGroupType,
        string IconHash);


    public record ScreenshotModel(
        DateTime? Time,
        ScreenshotSizeModel OriginalSize,
        bool ApplicationChanged,
        string Url,
        string ThumbnailUrl,
        int Offset);

    public record ScreenshotSizeModel(int Width, int Height)
    {
        public static ScreenshotSizeModel GetScreenshotSize(int? width, int? height)
        {
            // A null width or height is replaced by the matching dimension of
            // ImageSizeDefaults.ThumbnailDefaultSize before scaling against that same default, so
            // when both are null the input equals the bound.
            var size = ImageSizeScalingHelper.UniformScaleByMaxResolution(
                new(width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width,
                    height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height),
                ImageSizeDefaults.ThumbnailDefaultSize);

            // When the helper reports the result as upscaled from the input, the unscaled input
            // size is returned instead.
            if (ImageSizeScalingHelper.IsUpscaled(size, new(width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width,
                    height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height)))
                size = new ImageSize(width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width,
                    height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height);

            return new ScreenshotSizeModel(size.Width, size.Height);
        }
    }

}
