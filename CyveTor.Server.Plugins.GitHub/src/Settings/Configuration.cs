using CyveTor.Server.Plugins.GitHub.DataAccess;

namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>
/// The admin's GitHub OAuth app ("gitHub.configuration"); the secret is stored encrypted.
/// </summary>
public record Configuration(string ClientId, string? ClientSecret, string? RedirectUri);

/// <summary>
/// The GitHub account that connected the server ("gitHub.adminUser"); the token is stored
/// encrypted.
/// </summary>
public record AdminUser(string Username, string? AccessToken);

/// <summary>
/// One repository in the settings form's repository list.
/// </summary>
public record SettingsRepository(long Id, string FullName, bool IsChecked)
{
    public static SettingsRepository CreateFromRepo(Repository repository) => new(repository.Id, repository.FullName, false);
}
