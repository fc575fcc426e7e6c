/*
 * Builds translations from JSON files. For a language, it collects the default-language files and
 * then the requested-language files across all translation folders, merges their contents in that
 * order, and keys the result by the files' metadata. MergeWithInvoiceTranslation then overlays
 * invoice texts from app settings under the invoicing. prefix and extends the key with their hash.
 * TranslationCache calls GetTranslationKeyWithoutInvoice to check freshness and the other two
 * public methods to rebuild.
 */
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationService
{
  private const string DefaultLanguage = "en";

  private readonly ITranslationDirProvider _dirProvider;
  private readonly GlobalAppSettings _appSettings;

  public TranslationService(ITranslationDirProvider dirProvider, GlobalAppSettings appSettings)
  {
    _dirProvider = dirProvider;
    _appSettings = appSettings;
  }

  /// <summary>
  /// Lists every language that has a *.json file in any folder, deduplicated by file name with
  /// exact case.
  /// </summary>
  public string[] GetLanguages()
  {
    var allDirs = _dirProvider.GetDirs();
    var allFiles = allDirs.SelectMany(dir => Directory.EnumerateFiles(dir, "*.json"));
    var languages = allFiles
      .Select(Path.GetFileNameWithoutExtension)
      .WhereNotNull()
      .Distinct()
      .ToArray();
    return languages;
  }
  
  public TranslationKey GetTranslationKeyWithoutInvoice(string language)
  {
    return GetTranslationKey(GetTranslationFileInfos(language));
  }

  public async Task<Translation>
    GetTranslationWithoutInvoice(string language, CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task(nameof(TranslationService) + "." + nameof(GetTranslationWithoutInvoice));
    
    FileInfo[] fileInfos = GetTranslationFileInfos(language);

    DynamicSettings? translation = null;
    // The first file starts the settings; each later non-blank file is merged into it in file
    // order.
    foreach (string fileName in fileInfos.Select(fi => fi.FullName))
    {
      string content = await File.ReadAllTextAsync(fileName, cancellationToken).ConfigureAwait(false);
      translation = translation is null ? new DynamicSettings(content) :
        string.IsNullOrWhiteSpace(content) ? translation : translation.Merge(content);
    }

    // The key comes from the same FileInfo array that was read here, so for unchanged files it
    // matches GetTranslationKeyWithoutInvoice.
    return Translation.Create(GetTranslationKey(fileInfos), translation.MustNotBeNull());
  }

  public Translation MergeWithInvoiceTranslation(Translation translationWithoutInvoice)
  {
    InvoiceTranslation? invoiceTranslation = GetTranslationFromInvoice();
    if (invoiceTranslation is null)
    {
      return translationWithoutInvoice;
    }

    // The invoice hash goes into the key even when there is nothing to overlay, so a change to the
    // invoice settings yields a different key.
    var translationKey = translationWithoutInvoice.Key with
    {
      InvoiceTranslationKey = invoiceTranslation.Key
    };

    if (!invoiceTranslation.Content.Any())
    {
      // Keeps ForHttp and Mapper as they are; only Key changes.
      return translationWithoutInvoice with { Key = translationKey };
    }

    // Starts a new DynamicSettings from the plain translation's JSON bytes and sets each invoice
    // item under invoicing.<name>. Create then reserializes the result and builds a new mapper and
    // ETag.
    var merged = new DynamicSettings(Encoding.UTF8.GetString(translationWithoutInvoice.ForHttp.Content.FileContents));
    foreach (var kv in invoiceTranslation.Content)
    {
      merged = merged.Update("invoicing." + kv.Key, kv.Value);
    }
    
    return Translation.Create(translationKey, merged);
  }

  private FileInfo[] GetTranslationFileInfos(string language)
  {
    // Default-language paths come first, then the requested ones. Within each group, folders are
    // sorted by path and files that don't exist are dropped. For language en, each path appears
    // twice.
    return EnumerateFilePaths(DefaultLanguage)
      .Concat(EnumerateFilePaths(language))
      .Select(path => new FileInfo(path))
      .Where(fi => fi.Exists)
      .ToArray();
  }

  private IEnumerable<string> EnumerateFilePaths(string language)
  {
    return _dirProvider.GetDirs()
      .OrderBy(dir => dir)
      .Select(dir => Path.Combine(dir, language + ".json"));
  }

  private TranslationKey GetTranslationKey(FileInfo[] fileInfos)
  {
    return TranslationKey.CreateFromFileKeys(
      fileInfos
        .Select(fi => new TranslationFileKey(
          Path.GetFileNameWithoutExtension(fi.Name),
          fi.Length,
          fi.LastWriteTimeUtc))
        .ToArray());
  }

  /// <summary>
  /// Returns null when no invoice translations are configured. The key hashes the items sorted by
  /// name, each written as a newline followed by name;value; for example, items b=2 and a=1 give
  /// \na;1\nb;2.
  /// </summary>
  private InvoiceTranslation GetTranslationFromInvoice()
  {
    InvoiceTranslations? translations = _appSettings.GetSnapshot().GetInvoiceTranslations();
    if (translations is null)
    {
      return null;
    }

    var items = new Dictionary<string, string>(EnumerateInvoiceTranslationItems(translations));
    
    string key = HashHelper.GetHashAsBase64String(
      items
        .OrderBy(kv => kv.Key)
        .Aggregate(string.Empty, (aggregator, item) => $"{aggregator}\n{item.Key};{item.Value}"));
    return new InvoiceTranslation(key, items);
  }

  /// <summary>
  /// Reads every public property of the settings object by reflection, with names camel-cased by
  /// ToCamelCase and values cast to string.
  /// </summary>
  private static IEnumerable<KeyValuePair<string, string>> EnumerateInvoiceTranslationItems(
    InvoiceTranslations? translations)
  {
    if (translations is null)
    {
      yield break;
    }
    
    foreach (var property in translations.GetType().GetProperties())
    {
      yield return new KeyValuePair<string, string>(
        property.Name.ToCamelCase(), 
        (string)property.GetValue(translations).MustNotBeNull());
    }
  }
}
