/*
 * Stored plugin options; nullable members may be absent.
 */
namespace CyveTor.Server.Plugins.Asana.Settings;

public record AsanaSettings(
    string SelectedWorkspaceId,
    bool? ShowClosed,
    int? ClosedWithinDays,
    bool AssignedOnly,
    string[]? StartingTags);
