/*
 * Stores data protection key elements as encrypted files named after their friendly name with a
 * .key extension, in the Dp folder of the data directory. GetAllElements decrypts each such file
 * at the top level of that folder and returns only those that load. A file that cannot be read or
 * decrypted is logged and deleted. StoreElement checks the name, creates the folder on demand,
 * encrypts through DataProtectionEncryptor and overwrites any file with the same name.
 */
#nullable enable
using System.Reflection;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal class FileSystemEncryptedXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly ILogger _logger;

    public FileSystemEncryptedXmlRepository(
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        ILoggerFactory loggerFactory)
    {
        _appSettingsSnapshot = appSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<CyveTorAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = GetKeysDirectory();

        // A missing folder means nothing has been stored yet, so an empty collection is returned
        // instead of failing on enumeration.
        if(!dir.Exists)
        {
            return Array.Empty<XElement>();
        }

        return dir.EnumerateFileSystemInfos("*.key", SearchOption.TopDirectoryOnly)
            .Select(file => TryLoadKeyFromFile(file.FullName))
            .Where(key => key != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if(element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only allow alpha-numeric characters, dashes and underscores for the friendly name.
        if(string.IsNullOrEmpty(friendlyName) ||
           !friendlyName.All(c => c is >= 'a' and <= 'z' or (>= 'A' and <= 'Z') or '-' or '_' or (>= '0' and <= '9')))
        {
            // For example, 'key-1f2a' passes while 'a/b' or '..' is rejected, so the written file
            // always stays inside the keys folder.
            throw new InvalidOperationException($"Name '{friendlyName}' is not a safe filename.");
        }

        var dir = GetKeysDirectory();
        dir.Create();

        var filename = Path.Combine(dir.FullName, $"{friendlyName}.key");

        File.WriteAllBytes(filename, DataProtectionEncryptor.Encrypt(element));
        _logger.LogInformation($"Key {friendlyName} stored to file {filename}");
    }

    private XElement? TryLoadKeyFromFile(string fileName)
    {
        try
        {
            return DataProtectionEncryptor.Decrypt(File.ReadAllBytes(fileName));
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Error reading key from file '{fileName}'. File will be deleted.", fileName);
            // Once deleted, the unreadable file is not retried on later loads, and whatever key it
            // held is gone.
            File.Delete(fileName);
            return null;
        }
    }

    private DirectoryInfo GetKeysDirectory()
    {
        return new DirectoryInfo(Path.Combine(_appSettingsSnapshot.DataDir(), "Dp"));
    }
}
