/*
 * Holds the four required ConnectWise connection credentials and builds them from a submitted
 * form.
 */
using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public record Configuration(
    [Required]
    string CompanyId,
    [Required]
    string PublicKey,
    [Required]
    string PrivateKey,
    [Required]
    string ServerLocation)
{
    public static Configuration FromForm(ConfigurationForm form)
    {
        // The form's CompanyName becomes CompanyId, and the other three fields keep their names.
        return new Configuration(form.CompanyName, form.PublicKey, form.PrivateKey, form.ServerLocation);
    }
}
