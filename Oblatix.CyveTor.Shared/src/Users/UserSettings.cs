using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user's settings document as older servers kept it (document type "UserSettings", one a
/// user, id = owner id). Only its tag key shortcuts are still read, to move them into the user's
/// settings scope; MigratedUtc marks a document whose shortcuts were moved.
/// </summary>
public class UserSettings
{
    public int OwnerId { get; set; }

    [Obsolete]
    public TagKeyShortcut[] TagKeyShortcuts { get; set; } = [];

    public DateTime? MigratedUtc { get; set; }

    public RandomSequence? Timestamp { get; set; }
}
