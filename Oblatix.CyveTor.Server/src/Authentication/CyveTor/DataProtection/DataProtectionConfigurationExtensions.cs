/*
 * Points ASP.NET Core data protection at a key repository that writes AES-encrypted key files
 * under the data directory. On Windows it returns at once and leaves the framework defaults in
 * place. The secret file is loaded first, so the encryptor is ready before any key is stored or
 * read.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal static class DataProtectionConfigurationExtensions
{
    [SuppressMessage("Performance", "CA1861")]
    public static void AddCyveTorDataProtection(
        this IServiceCollection services,
        IContainer container)
    {
        if(OperatingSystem.IsWindows())
        {
            return;
        }

        // The key files are encrypted with the installation's own secret, kept beside them.
        var dataDir = container.Resolve<GlobalAppSettings>().GetSnapshot().DataDir();
        DataProtectionEncryptor.InitializeFromFile(Path.Combine(dataDir, "Dp", "keys.secret"));

        services.AddDataProtection().AddKeyManagementOptions(options =>
        {
            // No XML encryption is done at the framework level, because the repository encrypts
            // each whole element before writing it.
            options.XmlEncryptor = new NullXmlEncryptor();
            options.XmlRepository = container.Resolve<FileSystemEncryptedXmlRepository>();
        });
    }
}
