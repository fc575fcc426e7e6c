namespace CyveTor.Server.Plugins.Jira.Settings;

/// <summary>
/// The admin's Atlassian OAuth app ("jira.configuration"). RedirectUri is null until the server
/// fills it from the request that saves it.
/// </summary>
public record Configuration(string ClientId, string? ClientSecret, string? RedirectUri)
{
    public static Configuration FromForm(ConfigurationForm form) => new(form.ClientId, form.ClientSecret, null);
}

/// <summary>
/// The configuration form as posted; its field keys are "clientId" and "clientSecret".
/// </summary>
public record ConfigurationForm(string ClientId, string? ClientSecret);

/// <summary>
/// The Jira account that connected the server ("jira.adminUser"); its refresh token is stored
/// encrypted.
/// </summary>
public record AdminUser(string Username, string? RefreshToken, string CloudId, string AccountId);
