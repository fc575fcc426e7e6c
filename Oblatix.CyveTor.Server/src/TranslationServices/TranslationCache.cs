/*
 * Keeps built translations per display language, each entry holding both the plain and the
 * invoice-merged variant, which are built together. Each call reads the current display language.
 * Under an async lock, it then compares the cached entry with a key freshly computed from the
 * translation files' names, sizes and write times. When the entry is missing or the key differs,
 * it rebuilds both variants. The lock makes concurrent callers wait for one rebuild.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationCache
{
  private readonly TranslationService _translationService;
  private readonly GlobalAppSettings _appSettings;

  /// <summary>
  /// Keyed by display language and created with a one-hour expiration.
  /// </summary>
  private readonly LruCache<string, (Translation translationWithoutInvoice, Translation translationWithInvoice)>
    _translationCache;

  private readonly AsyncLock _syncRoot = new();

  public TranslationCache(TranslationService translationService, GlobalAppSettings appSettings)
  {
    _translationService = translationService;
    _appSettings = appSettings;
    _translationCache = new LruCache<string, (Translation, Translation)>(
      expiration: TimeSpan.FromHours(1));
  }

  /// <summary>
  /// Clears every entry. The staleness check below compares only the file-based key, so a change to
  /// invoice settings alone is not detected there.
  /// </summary>
  public void Invalidate()
  {
    _translationCache.Clear();
  }

  public Task<Translation> GetTranslationAsync(CancellationToken cancellationToken = default) => GetTranslationAsync(false, cancellationToken);

  public async Task<Translation> GetTranslationAsync(bool withInvoiceTranslation, CancellationToken cancellationToken = default)
  {
    using var _ = Profiler.Task(nameof(TranslationCache) + "." + nameof(GetTranslationAsync));
    string language = _appSettings.GetSnapshot().GetDisplayLanguage();
    using (await _syncRoot.LockAsync(cancellationToken).ConfigureAwait(false))
    {
      // TranslationKey is a record, so != compares both strings by value. File metadata is read on
      // every call, even on a hit.
      if (!_translationCache.TryGetValue(language, out (Translation translationWithoutInvoice, Translation
            translationWithInvoice) cached) ||
          cached.translationWithoutInvoice.Key != _translationService.GetTranslationKeyWithoutInvoice(language))
      {
        Translation translationWithoutInvoice =
          await _translationService.GetTranslationWithoutInvoice(language, cancellationToken).ConfigureAwait(false);
        Translation translationWithInvoice =
          _translationService.MergeWithInvoiceTranslation(translationWithoutInvoice);

        _translationCache[language] = cached = (translationWithoutInvoice, translationWithInvoice);
      }

      return withInvoiceTranslation ? cached.translationWithInvoice : cached.translationWithoutInvoice;
    }
  }
}
