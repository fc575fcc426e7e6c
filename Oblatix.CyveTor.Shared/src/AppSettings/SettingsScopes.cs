namespace Oblatix.CyveTor.Shared.AppSettings;

public static class SettingsScopes
{
    public const string UserScopeName = "User";

    /// <summary>
    /// The scopes of one user's settings: the user's own layer above the global settings.
    /// </summary>
    public static SettingsScope[] User(int userId) => [new SettingsScope(UserScopeName, userId)];

    public static SettingsScope[] User(string userId) => [new SettingsScope(UserScopeName, userId)];
}
