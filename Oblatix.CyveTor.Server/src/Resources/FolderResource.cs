/*
 * Maps a report folder to its outward resource form, and returns null when no folder is given.
 */
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Server.Resources;

public class FolderResource
{
    public string FolderId { get; set; }
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public string? DisplayKey { get; set; }

    public static FolderResource? Create(ReportFolder? folder)
    {
        // The id prefers SourceId; when that is null, FolderId's string form is used, so FolderId
        // 7 becomes "7".
        return folder is not null ? new()
        {
            FolderId = folder.SourceId ?? folder.FolderId.ToString(),
            DisplayName = folder.Name,
            Color = folder.Color,
            DisplayKey = folder.Key,
        } : null;
    }
}
