/*
 * Identifies a built translation by a hash of its files' keys plus an optional hash of the invoice
 * settings. Record equality lets the cache detect changes.
 */
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.TranslationServices;

public record TranslationKey(string TranslationFilesKey, string? InvoiceTranslationKey)
{
  /// <summary>
  /// Joins entries such as en,120,&lt;ISO time&gt; with ';' in the given order, then hashes the
  /// result, so file order affects the key. InvoiceTranslationKey starts as null.
  /// </summary>
  public static TranslationKey CreateFromFileKeys(TranslationFileKey[] translationFileKeys)
  {
    string translationFilesKey = HashHelper.GetHashAsBase64String(
      string.Join(";",
        translationFileKeys.Select(tfk =>
          $"{tfk.Language},{tfk.Length},{tfk.LastWriteTimeUtc.FormatIso8601()}")));
    return new TranslationKey(translationFilesKey, null);
  }

  /// <summary>
  /// Wraps the hash of both keys in double quotes, as HTTP entity tags require.
  /// </summary>
  public string CreateETag() =>
    $"\"{HashHelper.GetHashAsBase64String($"{TranslationFilesKey},{InvoiceTranslationKey}")}\"";

  public override string ToString()
  {
    var sb = new StringBuilder();
    sb.Append("TranslationKey");
    sb.Append(" { ");
    if (PrintMembers(sb))
    {
      sb.Append(' ');
    }

    sb.Append('}');
    return sb.ToString();
  }
}
