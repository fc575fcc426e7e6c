/*
 * An exception that carries a translation key, so the message shown to the user can be looked up
 * in the current translation.
 */
namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

[Serializable]
public class UserDisplayException : Exception
{
    public string TranslationKey { get; }

    /// <summary>
    /// With no message given, Message falls back to the base Exception default text.
    /// </summary>
    public UserDisplayException(string translationKey)
    {
        TranslationKey = translationKey;
    }
    
    public UserDisplayException(string message, string translationKey)
        : base(message)
    {
        TranslationKey = translationKey;
    }

    public UserDisplayException(string message, string translationKey, Exception inner)
        : base(message, inner)
    {
        TranslationKey = translationKey;
    }
}
