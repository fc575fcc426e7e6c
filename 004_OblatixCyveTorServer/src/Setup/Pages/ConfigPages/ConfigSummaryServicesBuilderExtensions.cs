/*
 * Registers each configuration summary as a singleton IConfigSummary so that they can be resolved
 * together as a collection. Microsoft's container returns a service's registrations in the order
 * they were added, so the order of these calls sets the order of the summaries. The authentication
 * type, install-as-service and HTTPS summaries are added only on Windows, so other platforms get
 * five summaries instead of eight.
 */
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public static class ConfigSummaryServicesBuilderExtensions
{
    public static void AddConfigSummaries(this IServiceCollection services)
    {
        services.AddSingleton<IConfigSummary, SetLicenseConfigSummary>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigSummary, AuthenticationTypeConfigSummary>();
        }
        services.AddSingleton<IConfigSummary, AddAdministratorConfigSummary>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigSummary, InstallAsServiceConfigSummary>();
        }
        services.AddSingleton<IConfigSummary, PortNumberConfigSummary>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigSummary, HttpsConfigSummary>();
        }
        services.AddSingleton<IConfigSummary, LanguageConfigSummary>();
        services.AddSingleton<IConfigSummary, ConnectionStringsConfigSummary>();
    }
}
