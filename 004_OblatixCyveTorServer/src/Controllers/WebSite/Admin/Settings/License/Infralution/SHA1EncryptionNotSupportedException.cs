namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Offers the three usual exception constructors, so callers can pass a message and keep an inner
/// exception as the cause.
/// </summary>
public class SHA1EncryptionNotSupportedException : Exception
{
    #region constructors

    /// <summary>
    /// Construct the instance
    /// </summary>
    public SHA1EncryptionNotSupportedException()
    {
    }

    /// <summary>
    /// Construct the instance with the specified message
    /// </summary>
    public SHA1EncryptionNotSupportedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Construct with a message and inner exception
    /// </summary>
    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
    {
    }

    #endregion
}
