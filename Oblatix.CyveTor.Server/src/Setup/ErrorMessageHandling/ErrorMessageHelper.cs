/*
 * Turns an exception into the text shown to the user, translating it through its key when it is
 * exactly a UserDisplayException.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

public static class ErrorMessageHelper
{
    public static string GetMessage(this Exception exception, Translation translation)
    {
        // The exact type comparison means subclasses of UserDisplayException return their raw
        // Message instead of a translated text.
        if (exception.GetType() != typeof(UserDisplayException))
            return exception.Message;
        
        return exception is UserDisplayException displayException
            ? translation.Mapper[displayException.TranslationKey]
            : translation.Mapper["somethingWentWrong"];
    }
}
