/*
 * Loads translation JSON files from the provider's directories. Default-language files are merged
 * first and the requested language is merged on top, and invoice translations from app settings
 * can be overlaid under "invoicing." keys. Keys are built from file metadata and a hash of the
 * invoice content. This lets a version be identified without reading the files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationService
{
    /// <summary>
    /// Its files come first in every merge, so the requested language is always layered over them.
    /// </summary>
    private const string DefaultLanguage = "en";
    private readonly ITranslationDirProvider _dirProvider;
    private readonly GlobalAppSettings _appSettings;

    public TranslationService(ITranslationDirProvider dirProvider, GlobalAppSettings appSettings)
    {
        _dirProvider = dirProvider;
        _appSettings = appSettings;
    }

    public string[] GetLanguages()
    {
        var dirs = _dirProvider.GetDirs();

        var files = dirs.SelectMany(a => Directory.EnumerateFiles(a, "*.json"));
        // Names come from all directories, so a language present in several directories is listed
        // once.
        var languages = files.Select(Path.GetFileNameWithoutExtension).WhereNotNull().Distinct().ToArray();
        return languages;
    }

    /// <summary>
    /// Only file metadata is read here, which makes it a cheap way to check whether a loaded
    /// translation is still current.
    /// </summary>
    public TranslationKey GetTranslationKeyWithoutInvoice(string language)
    {
        var fileInfos = GetTranslationFileInfos(language);
        return GetTranslationKey(fileInfos);
    }

    public async Task<Translation> GetTranslationWithoutInvoice(string language, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(TranslationService) + "." + nameof(GetTranslationWithoutInvoice));
        var fileInfos = GetTranslationFileInfos(language);

        DynamicSettings? translation = null;
        foreach (var filename in fileInfos.Select(a => a.FullName))
        {
            var fileContent =
                await File.ReadAllTextAsync(filename, cancellationToken).ConfigureAwait(false);

            // The first existing file starts the settings, even if it is blank, and later blank
            // files are skipped. At least one file must exist, or null reaches MustNotBeNull.
            if (translation is null)
            {
                translation = new DynamicSettings(fileContent);
            }
            else if (!string.IsNullOrWhiteSpace(fileContent))
            {
                translation = translation.Merge(fileContent);
            }
        }

        return Translation.Create(GetTranslationKey(fileInfos), translation.MustNotBeNull());
    }

    /// <summary>
    /// With no invoice settings, the translation is returned untouched. With settings but no
    /// entries, only the key changes, which still changes the ETag. Otherwise the served UTF-8 JSON
    /// is parsed again and each entry is written as "invoicing.&lt;name&gt;".
    /// </summary>
    public Translation MergeWithInvoiceTranslation(Translation translationWithoutInvoice)
    {
        var invoiceTranslationContainer = GetTranslationFromInvoice();
        if (invoiceTranslationContainer is null)
        {
            return translationWithoutInvoice;
        }

        var translationFilesKey = translationWithoutInvoice.Key with
        {
            InvoiceTranslationKey = invoiceTranslationContainer.Key
        };

        if (!invoiceTranslationContainer.Content.Any())
        {
            return translationWithoutInvoice with { Key = translationFilesKey };
        }

        var translation = new DynamicSettings(Encoding.UTF8.GetString(translationWithoutInvoice.ForHttp.Content.FileContents));

        foreach (var pair in invoiceTranslationContainer.Content)
        {
            translation = translation.Update("invoicing." + pair.Key, pair.Value);
        }

        return Translation.Create(translationFilesKey, translation);
    }

    private FileInfo[] GetTranslationFileInfos(string language)
    {
        // Order matters: default-language paths precede requested-language paths, and within each
        // group the directories are sorted. Paths without a file are dropped.
        return EnumerateFilePaths(DefaultLanguage)
            .Concat(EnumerateFilePaths(language))
            .Select(a => new FileInfo(a))
            .Where(a => a.Exists)
            .ToArray();
    }

    private IEnumerable<string> EnumerateFilePaths(string language)
    {
        return _dirProvider
            .GetDirs()
            .OrderBy(a => a)
            .Select(a => Path.Combine(a, language + ".json"));
    }

    private TranslationKey GetTranslationKey(FileInfo[] fileInfos)
    {
        return TranslationKey.CreateFromFileKeys(fileInfos
            .Select(fileInfo => new TranslationFileKey(
                Path.GetFileNameWithoutExtension(fileInfo.Name),
                fileInfo.Length,
                fileInfo.LastWriteTimeUtc)).ToArray());
    }

    private InvoiceTranslation? GetTranslationFromInvoice()
    {
        var invoiceTranslations =
            _appSettings.GetSnapshot().GetInvoiceTranslations();
        if (invoiceTranslations is null)
        {
            return null;
        }

        IReadOnlyDictionary<string, string> content =
            new Dictionary<string, string>(EnumerateInvoiceTranslationItems(invoiceTranslations));

        // Sorting by key makes the hash independent of property order. For example, {b:2, a:1}
        // hashes "\na;1\nb;2".
        var key = HashHelper.GetHashAsBase64String(content.OrderBy(a => a.Key)
            .Aggregate(string.Empty, (a, c) => $"{a}\n{c.Key};{c.Value}"));

        return new InvoiceTranslation(key, content);
    }

    private static IEnumerable<KeyValuePair<string, string>> EnumerateInvoiceTranslationItems(
        InvoiceTranslations translations)
    {
        // A null argument yields no entries.
        if (translations is null)
        {
            yield break;
        }

        // Every public property becomes one entry with a camel-cased name. Each value is cast to
        // string and must not be null.
        var properties = translations.GetType().GetProperties();
        foreach (var property in properties)
        {
            yield return new KeyValuePair<string, string>(property.Name.ToCamelCase(),
                (string)property.GetValue(translations).MustNotBeNull());
        }
    }
}
