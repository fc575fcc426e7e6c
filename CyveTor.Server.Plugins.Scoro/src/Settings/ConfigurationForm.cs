/*
 * Carries the API key, company account id and subdomain as entered on the settings form.
 */
namespace CyveTor.Server.Plugins.Scoro.Settings;

public record ConfigurationForm(string ApiKey, string CompanyAccountId, string SubDomain);
