/*
 * Describes where the allowed tag list comes from, manual editing or a file path, and the event
 * published when that choice changes. Default is the same instance as Manual, which carries no
 * path.
 */
namespace Oblatix.CyveTor.Server.TagCombinationLists
{
    public record TagCombinationListSourceSettings(TagCombinationListSourceType SourceType, string? SourceFilePath)
    {
        public static readonly TagCombinationListSourceSettings Manual =
            new TagCombinationListSourceSettings(TagCombinationListSourceType.Manual, null);
        public static readonly TagCombinationListSourceSettings Default = Manual;

        public static TagCombinationListSourceSettings File(string path)
        {
            return new TagCombinationListSourceSettings(TagCombinationListSourceType.File, path);
        }
    }
    
    public class TagCombinationListSourceSettingsChanged
    {
        public TagCombinationListSourceSettings NewSettings { get; }

        public TagCombinationListSourceSettingsChanged(TagCombinationListSourceSettings newSettings)
        {
            NewSettings = newSettings;
        }
    }
}
