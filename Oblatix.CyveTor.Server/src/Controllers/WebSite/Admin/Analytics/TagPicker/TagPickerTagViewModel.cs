/*
 * One picker entry: a tag name, the level it was picked at, and a "#"-prefixed RGB color string.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

public class TagPickerTagViewModel
{
    public string Name { get; set; }
    public string Color { get; set; }
    public int Level { get; set; }

    public TagPickerTagViewModel(string name, int level, string color)
    {
        Name = name;
        Level = level;
        Color = color;
    }
}
