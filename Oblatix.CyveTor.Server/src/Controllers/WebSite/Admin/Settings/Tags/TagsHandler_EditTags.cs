/*
 * Tag settings an admin submits: the source type with its file location, URL or manual tags, and
 * whether appending tags is allowed.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Tags;

public class TagsHandler_EditTags
{
    public Oblatix.CyveTor.Server.TagCombinationLists.TagCombinationListSourceType SourceType { get; set; }
    public string FileLocation { get; set; }
    public string[] ManualTags { get; set; }
    public string TagCombinationListUrl { get; set; }
    public bool AllowAppendTags { get; set; }
}
