/*
 * Serves the token endpoint of a password grant. Requests to any other path pass straight to the
 * next middleware, while a request to TokenPath is answered here and goes no further. The form
 * must carry grant_type=password plus a non-empty username and password. The user is then loaded
 * from the database and checked for a lock and a matching password, and its stored Token is
 * returned through ToBase64. Every reply, success or error, carries WWW-Authenticate: Bearer and
 * is written as indented JSON.
 */
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Stores;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly RopcgOptions _options;

        public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
        {
            _next = next;
            _options = options.Value;
        }

        /// <summary>
        /// The database and hasher are resolved from request services on each call, while the
        /// options are read once in the constructor.
        /// </summary>
        public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
        {
            // The match is ordinal, so a path that differs only in letter case is treated as an
            // ordinary request and passed on.
            if (!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal))
            {
                await _next.Invoke(context);
                return;
            }

            // A GET, or a POST whose body is not a form, gets invalid_request.
            if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse() { Error = RopcgContants.Errors.InvalidRequest }, CancellationToken.None);
                return;
            }

            var grantType = context.Request.Form["grant_type"];
            // The comparison is case-sensitive and value by value. A missing grant_type,
            // "Password", or grant_type sent twice all get unsupported_grant_type.
            if(grantType != RopcgContants.GrantTypes.Password)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse() { Error = RopcgContants.Errors.UnsupportedGrantType }, CancellationToken.None);
                return;
            }

            string username = context.Request.Form["username"];
            string password = context.Request.Form["password"];

            if (string.IsNullOrEmpty(username)
                || string.IsNullOrEmpty(password))
            {
                await WriteResponseAsync(context, 400, new RopcgResponse() { Error = RopcgContants.Errors.InvalidRequest }, CancellationToken.None);
                return;
            }

            // Every rejection from TryAuthenticateAsync becomes the same invalid_grant, so the
            // reply does not say whether the user was unknown, locked or gave a wrong password.
            var authenticationResult = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher, CancellationToken.None);
            if (!authenticationResult.Item1)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse() { Error = RopcgContants.Errors.InvalidGrant }, CancellationToken.None);
                return;
            }

            await WriteResponseAsync(context, 200, new RopcgResponse() { Token = authenticationResult.Item2 }, CancellationToken.None);
        }

        private async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken)
        {
            using (Profiler.Task("RopcgMiddleware.WriteResponse"))
            {
                // The Bearer header is also sent on 200 and 400 replies. RopcgResponseMiddleware
                // ignores these, because it acts only on 401.
                context.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
                context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
                context.Response.StatusCode = statusCode;
                // Status and headers are set before the body is written, because they cannot
                // change once writing has begun.
                await context.Response.WriteAsync(JsonConvert.SerializeObject(response, new JsonSerializerSettings()
                {
                    Formatting = Formatting.Indented,
                }), cancellationToken);
            }
        }

        /// <summary>
        /// Returns (false, null) on any rejection, or (true, token) on success. The key is
        /// lowercased before the lookup, so "Alice" is searched as "alice" among users of type
        /// CyveTor. If the query returns more than one user, SingleOrDefault throws rather than
        /// picking one.
        /// </summary>
        private async Task<Tuple<bool, string>> TryAuthenticateAsync(string username, string password, IUserDatabase userDatabase, PasswordHasher passwordHasher, CancellationToken cancellationToken)
        {
            var failResult = Tuple.Create(false, (string)null);

            var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", username.ToLower()), cancellationToken);
            var user = users.SingleOrDefault();
            if (user == null)
            {
                return failResult;
            }

            if (user.LockSecret != null)
            {
                return failResult;
            }

            if (!passwordHasher.VerifyHashedPassword(user.Password, password))
            {
                return failResult;
            }

            // This endpoint only hands out a token already stored on the user; a user without one
            // cannot get a token here.
            if (string.IsNullOrEmpty(user.Token))
            {
                return failResult;
            }

            var accessToken = user.Token.ToBase64();

            return Tuple.Create(true, accessToken);
        }
    }
}
