/*
 * Current tag state: whether tags are defined, the last update time and the manual tags.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Tags;

public class TagsHandler_Tags
{
    public bool AreTagsDefined { get; set; }
    public DateTime LastUpdate { get; set; }
    public string[] ManualTags { get; set; }
}
