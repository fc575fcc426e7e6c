/*
 * Immutable plugin settings for the Scoro account, copied field by field from the submitted form.
 */
namespace CyveTor.Server.Plugins.Scoro.Settings;

public record Configuration(string ApiKey, string CompanyAccountId, string SubDomain)
{
    public static Configuration FromForm(ConfigurationForm form) =>
        new(form.ApiKey, form.CompanyAccountId, form.SubDomain);
}
