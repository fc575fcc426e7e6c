/*
 * String constants for the token endpoint: OAuth error codes, the password grant type, form and
 * JSON parameter names, and the Bearer token type.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Exclude unused constants")]
public class RopcgContants
{
    public static class Errors
    {
        public const string InvalidRequest = "invalid_request";
        public const string InvalidGrant = "invalid_grant";
        public const string UnsupportedTokenType = "unsupported_token_type";
        public const string UnsupportedGrantType = "unsupported_grant_type";
    }

    public static class GrantTypes
    {
        /// <summary>
        /// The only grant type RopcgMiddleware accepts.
        /// </summary>
        public const string Password = "password";
    }

    public static class Parameters
    {
        public const string Token = "token";
        public const string Error = "error";
        public const string ErrorDescription = "error_description";
        public const string GrantType = "grant_type";
    }

    public static class TokenTypes
    {
        /// <summary>
        /// RopcgMiddleware writes this into WWW-Authenticate, and RopcgResponseMiddleware compares
        /// that header against it.
        /// </summary>
        public const string Bearer = "Bearer";
    }
}
