/*
 * Stores ASP.NET Core data protection key elements as AES-encrypted .bin files in a
 * data-protection-keys folder under the app's data directory, and reads them back. StoreElement
 * encrypts each element into a file named after its friendly name. GetAllElements decrypts every
 * entry in that folder and drops any that fail. Both rely on AESEncryption having its key and IV
 * set first.
 */
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Oblatix.CyveTor.Server.Authentication;

internal class AutofacXmlRepository : IXmlRepository
{
	private readonly IGlobalAppSettingsSnapshot _globalAppSettings;
	private readonly ILogger _logger;

	public AutofacXmlRepository(IGlobalAppSettingsSnapshot globalAppSettings, ILoggerFactory loggerFactory)
	{
		_globalAppSettings = globalAppSettings;
		_logger = loggerFactory.CreateLogger<CyveTorAuthenticationModule>();
	}

	public IReadOnlyCollection<XElement> GetAllElements()
	{
		var dir = GetDir();
		if (!dir.Exists)
		{
			// A missing folder means there are no keys yet, so an empty collection is returned
			// without creating the folder.
			return [];
		}
		var parsedKeys = dir
			.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly)
			.Select(ParseFileSystemInfo)
			.Where(a => a is not null)
			.Cast<XElement>()
			.ToArray();
		return parsedKeys;
	}

	public void StoreElement(XElement element, string friendlyName)
	{
		if (element is null)
		{
			throw new ArgumentNullException(nameof(element));
		}
		// Only letters, digits, hyphens and underscores pass, so "key-1a2b" is accepted while
		// "../key" is rejected and cannot point outside the folder.
		if (string.IsNullOrEmpty(friendlyName) || friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_') == false)
		{
			throw new InvalidOperationException("Friendly name provided to IXmlRepository.StoreElement is either null or contains characters other than letters, digits, hyphens, and underscores. Provided name is: " + friendlyName);
		}

		var dir = GetDir();

		var fileName = Path.Combine(dir.FullName, friendlyName + ".bin");
		_logger.LogInformation($"Key exchange: Storing xml data element to encrypted binary file {friendlyName} to {fileName}");

		dir.Create();

		var encrypted = AESEncryption.Encrypt(element);
		File.WriteAllBytes(fileName, encrypted);
	}

	private XElement? ParseFileSystemInfo(FileSystemInfo fsinfo)
	{
		return ParseBinFile(fsinfo.FullName);
	}

	private XElement? ParseBinFile(string fullName)
	{
		try
		{
			var decoded = AESEncryption.Decrypt(File.ReadAllBytes(fullName));
			return decoded;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to parse data protection key file {file}", fullName);
			// An entry that cannot be read or decrypted is logged and deleted, so it is not tried
			// again on the next read.
			File.Delete(fullName);
			return null;
		}
	}

	private DirectoryInfo GetDir() => new DirectoryInfo(Path.Combine(_globalAppSettings.DataDir(), "data-protection-keys"));
}
