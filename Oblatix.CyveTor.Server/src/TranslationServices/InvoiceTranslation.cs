/*
 * Pairs a string key with a read-only map of string entries.
 */
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.TranslationServices
{
    public record InvoiceTranslation(string Key, IReadOnlyDictionary<string, string> Content);
}
