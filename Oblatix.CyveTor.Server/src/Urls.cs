/*
 * Builds the relative URL of the message page. Error and Success add a messageType, Normal and any
 * other value omit it, and returnUrl is appended only when it is not null.
 */
namespace Oblatix.CyveTor.Server
{
    public static class Urls
    {
        public static string Message(string message, UrlMessageType messageType, string? returnUrl = null)
        {
            // Error with message x and no returnUrl gives
            // private/message?messageType=error&message=x.
            return messageType switch
            {
                UrlMessageType.Error => "private/message?messageType=error&message=" + message +
                                        (returnUrl != null ? "&returnUrl=" + returnUrl : null),
                UrlMessageType.Success => "private/message?messageType=success&message=" + message +
                                          (returnUrl != null ? "&returnUrl=" + returnUrl : null),
                UrlMessageType.Normal => "private/message?message=" + message +
                                         (returnUrl != null ? "&returnUrl=" + returnUrl : null),
                _ => "private/message?message=" + message + (returnUrl != null ? "&returnUrl=" + returnUrl : null),
            };
        }
    }
}
