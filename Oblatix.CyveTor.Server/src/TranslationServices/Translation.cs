/*
 * Wraps one built translation: its cache key, a ready JSON HTTP payload with its ETag, and a flat
 * lookup from key path to text. Create derives all three from the same DynamicSettings.
 */
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.TranslationServices;

public record Translation(
  TranslationKey Key,
  TranslationForHttp ForHttp,
  IReadOnlyDictionary<string, string> Mapper) : ITranslation
{
  public static Translation Create(TranslationKey key, DynamicSettings translations)
  {
    return new Translation(
      key,
      new TranslationForHttp(
        key.CreateETag(),
        new FileContentResult(
          Encoding.UTF8.GetBytes(translations.Serialize()),
          "application/json")),
      translations.GetTranslationMapper());
  }

  /// <summary>
  /// Looks up by leaf path, ignoring case when the Mapper comes from GetTranslationMapper; a
  /// missing key makes the dictionary indexer throw KeyNotFoundException.
  /// </summary>
  public string Translate(string key)
  {
    return Mapper[key];
  }
}
