/*
 * String constants for the password-grant token exchange. They cover form parameter names, the one
 * supported grant type, the token type used in WWW-Authenticate, and the error codes placed in the
 * JSON error field.
 */
namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgContants
    {
        public static class Parameters
        {
            public const string Token = "token";
            public const string Error = "error";
            public const string ErrorDescription = "error_description";
            public const string GrantType = "grant_type";
        }

        public static class GrantTypes
        {
            public const string Password = "password";
        }

        public static class TokenTypes
        {
            /// <summary>
            /// RopcgResponseMiddleware compares the whole WWW-Authenticate header to this value, so
            /// it must equal the text the handler and RopcgMiddleware append.
            /// </summary>
            public const string Bearer = "Bearer";
        }

        public static class Errors
        {
            public const string InvalidRequest = "invalid_request";
            public const string InvalidGrant = "invalid_grant";
            public const string UnsupportedTokenType = "unsupported_token_type";
            public const string UnsupportedGrantType = "unsupported_grant_type";
        }
    }

}
