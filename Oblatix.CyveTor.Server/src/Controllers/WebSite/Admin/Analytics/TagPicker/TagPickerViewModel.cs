/*
 * Wraps the array of picker entries that the tag-picker Get action returns.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

public class TagPickerViewModel
{
    public TagPickerTagViewModel[] Tags { get; set; }

    public TagPickerViewModel(TagPickerTagViewModel[] tags)
    {
        Tags = tags;
    }
}
