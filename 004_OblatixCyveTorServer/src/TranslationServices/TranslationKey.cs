/*
 * Identifies one version of the translation data as a hash of every file's language, length and
 * UTC write time. Changing any of these, or the file order, changes the key, and the ETag also
 * covers the invoice key.
 */
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.TranslationServices;

public record TranslationKey(
    string TranslationFilesKey,
    string? InvoiceTranslationKey
)
{
    public static TranslationKey CreateFromFileKeys(TranslationFileKey[] translationFileKeys)
    {
        var key = string.Join(";", translationFileKeys.Select(a => $"{a.Language},{a.Length},{a.LastWriteTimeUtc.FormatIso8601()}"));

        return new TranslationKey(HashHelper.GetHashAsBase64String(key), null);
    }

    public string CreateETag()
    {
        return "\"" + HashHelper.GetHashAsBase64String(TranslationFilesKey + "," + InvoiceTranslationKey) + "\"";
    }
}
