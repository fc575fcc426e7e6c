/*
 * Declares three string constants naming server authentication types, which
 * ServerAuthenticationType reuses.
 */
namespace Oblatix.CyveTor.Server.Authentication
{
    public class ServerAuthenticationTypes
    {
        public const string Windows = "Windows";
        public const string CyveTor = "CyveTor";
        public const string OpenIdConnect = "OpenIdConnect";
    }
}
