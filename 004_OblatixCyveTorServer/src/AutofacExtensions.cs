/*
 * On non-Windows systems, registers ASP.NET Core data protection with keys kept by
 * AutofacXmlRepository, resolved from the root container, and with no XML encryptor, because that
 * repository encrypts files itself. On Windows it registers nothing.
 */
using Autofac;
using Oblatix.CyveTor.Server.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class AutofacExtensions
{
    public static void AddDataProtection(this IServiceCollection services, IContainer rootContainer)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services.AddDataProtection()
            .AddKeyManagementOptions(a =>
            {
                a.XmlEncryptor = new NullXmlEncryptor();
                a.XmlRepository = rootContainer.Resolve<AutofacXmlRepository>();
            });
    }
}
