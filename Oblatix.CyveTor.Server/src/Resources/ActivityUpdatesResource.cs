namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A legacy (V2) device's upload: entities it created or changed and the source ids of those it
/// deleted, with the update key it last got (CurrentUpdateKey) and the one to keep (NewUpdateKey).
/// </summary>
public class ActivityUpdatesResource
{
    public string? TimelineKey { get; set; }
    public string? CurrentUpdateKey { get; set; }
    public string? NewUpdateKey { get; set; }
    public string? UpdateData { get; set; }

    /// <summary>
    /// The device's system environment as it sent it (a JSON object).
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.ExpandoObjectConverter))]
    public dynamic? ClientEnvironment { get; set; }

    public FolderResource[]? Folders { get; set; }
    public GroupResource[]? Groups { get; set; }
    public GroupListResource[]? GroupLists { get; set; }
    public ActivityResource[]? Activities { get; set; }

    public string[]? DeletedFolderIds { get; set; }
    public string[]? DeletedGroupIds { get; set; }
    public string[]? DeletedGroupListIds { get; set; }
    public string[]? DeletedActivityIds { get; set; }
}
