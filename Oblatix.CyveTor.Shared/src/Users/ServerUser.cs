namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user of the server as the user database keeps it. Instances are immutable: every change gives a
/// new copy, which is then saved. Password is a hash; Token, CookieSecret, LockSecret and
/// PasswordResetSecret are kept encrypted.
/// </summary>
public record ServerUser
{
    public static class UserTypes
    {
        public const string CyveTor = "CyveTor";
        public const string Windows = "Windows";
        public const string OpenIdConnect = "OpenIdConnect";
        public const string Test = "Test";
    }

    /// <summary>0 until the user is first saved.</summary>
    public int UserId { get; init; }

    public string UserType { get; init; } = "";

    /// <summary>Identifies the user within its type: the lowered e-mail for CyveTor users, the SID for
    /// Windows users.</summary>
    public string UserKey { get; init; } = "";

    public string Username { get; init; } = "";

    public string DisplayName { get; init; } = "";

    /// <summary>The display name, or the username when there is none.</summary>
    public string Name => string.IsNullOrEmpty(DisplayName) ? Username : DisplayName;

    /// <summary>The stored e-mail; CyveTor users, whose username is their e-mail, fall back to it.</summary>
    public string? Email
    {
        get => _email ?? (UserType == UserTypes.CyveTor ? Username : null);
        init => _email = value;
    }

    private readonly string? _email;

    /// <summary>The e-mail as stored, without the fallback.</summary>
    public string? StoredEmail => _email;

    public string? Password { get; init; }

    public string? Token { get; init; }

    public string? CookieSecret { get; init; }

    /// <summary>Set while the account is locked: a new user waiting for activation, or a user whose
    /// password an administrator reset. Its plain form is the secret of the set-password link.</summary>
    public string? LockSecret { get; init; }

    public string? PasswordResetSecret { get; init; }

    public DateTime? PasswordResetDate { get; init; }

    /// <summary>The error of the last account mail that could not be sent.</summary>
    public string? MailError { get; init; }

    public int? PrimaryTeamId { get; init; }

    /// <summary>The directory path of a Windows user, when known.</summary>
    public string? LdapPath { get; init; }

    public bool IsArchived { get; init; }

    /// <summary>Set by Deactivate; cleared when the user unlocks or is activated.</summary>
    public bool IsDeactivated { get; init; }

    public bool Deleted { get; init; }

    /// <summary>The document version, for optimistic concurrency; null until saved.</summary>
    public string? Timestamp { get; init; }

    public ServerUserStatus ActiveStatus =>
        Deleted ? ServerUserStatus.Deleted
        : IsArchived ? ServerUserStatus.Archived
        : IsDeactivated ? ServerUserStatus.Inactive
        : LockSecret != null ? (Password == null ? ServerUserStatus.Inactive : ServerUserStatus.PasswordRestNeeded)
        : ServerUserStatus.Active;

    /// <summary>The same as ActiveStatus.</summary>
    public ServerUserStatus Status => ActiveStatus;

    /// <summary>
    /// A new, unsaved user. activeStatus 0 creates an active user, any other value an inactive one
    /// (activated by Unlock).
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email,
        string? password, string? token, string? cookieSecret, string? lockSecret, int activeStatus)
    {
        return new ServerUser
        {
            UserType = userType,
            UserKey = userKey,
            Username = username ?? "",
            DisplayName = displayName ?? "",
            Email = email,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            IsDeactivated = activeStatus != (int)ServerUserStatus.Active,
        };
    }

    /// <summary>
    /// A null email keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string? email = null)
    {
        return this with { Username = username ?? "", DisplayName = displayName ?? "", UserKey = userKey, Email = email ?? _email };
    }

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Archive() => this with { IsArchived = true };

    /// <summary>Restores an archived or deactivated user.</summary>
    public ServerUser Activate() => this with { IsArchived = false, IsDeactivated = false };

    public ServerUser Deactivate() => this with { IsDeactivated = true };

    /// <summary>Locks the account until the set-password link with this secret is used.</summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null, IsDeactivated = false, PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>Sets the password through a pending reset, which it ends.</summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>Sets the password without a reset secret, and unlocks the account.</summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null, IsDeactivated = false, PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };
}
