/*
 * Turns a translation key into text and fills its placeholders from a value map.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

public static class NotificationExtensions
{
    public static string GetTranslatedMessageFromValues(this Translation translation, string contentTranslationKey,
        IReadOnlyDictionary<string, string>? translationValues)
    {
        // A key missing from the translation falls back to the key itself, so the result is never
        // null.
        var message = translation.Mapper.GetValueOrDefault(contentTranslationKey) ?? contentTranslationKey;

        if (translationValues != null)
        {
            // Each map key is replaced literally in turn, for example "{count} new" with
            // {"{count}": "3"} gives "3 new".
            message = translationValues.Aggregate(message, (current, values) => current.Replace(values.Key, values.Value));
        }
        
        return message;
    }
}
