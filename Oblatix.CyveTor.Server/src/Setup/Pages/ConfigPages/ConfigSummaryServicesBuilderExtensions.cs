/*
 * Registers the setup wizard's configuration summaries as singletons under the shared
 * IConfigSummary service type, so resolving them as a group yields one instance each, in
 * registration order. The authentication type, install-as-service and HTTPS summaries are added
 * only on Windows. The rest are added on every platform.
 */
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public static class ConfigSummaryServicesBuilderExtensions
{
    public static void AddConfigSummaries(this IServiceCollection services)
    {
        services.AddSingleton<IConfigSummary, SetLicenseConfigSummary>();
        // Each Windows-only summary is registered in place rather than grouped at the end, so on
        // Windows it keeps this position in the sequence.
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
