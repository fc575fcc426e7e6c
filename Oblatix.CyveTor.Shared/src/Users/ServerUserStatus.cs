namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The state of a user account as ServerUser.ActiveStatus gives it. Sent to the web app as a number.
/// </summary>
public enum ServerUserStatus
{
    /// <summary>Can sign in.</summary>
    Active = 0,

    /// <summary>Created by an administrator and not activated yet (it holds a lock secret and no password),
    /// or deactivated.</summary>
    Inactive = 1,

    /// <summary>Kept, but not counted against the licence and without rights.</summary>
    Archived = 2,

    /// <summary>Locked by an administrator's password reset; waits for a new password.</summary>
    PasswordRestNeeded = 3,

    /// <summary>Invited from outside; activated on first sign-in.</summary>
    Invited = 4,

    /// <summary>Marked deleted; its references are being removed.</summary>
    Deleted = 5,
}
