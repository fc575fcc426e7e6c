/*
 * Input form for the connection credentials, where each field is required and has a display label;
 * Configuration.FromForm copies it into a Configuration.
 */
using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public record ConfigurationForm(
    [Required]
    [Display(Name = "Company Name (Company ID)")]
    string CompanyName,
    [Required]
    [Display(Name = "Public API Key (username)")]
    string PublicKey,
    [Required]
    [Display(Name = "Private API Key (password)")]
    string PrivateKey,
    [Required]
    [Display(Name = "Server Location (server)")]
    string ServerLocation
);
