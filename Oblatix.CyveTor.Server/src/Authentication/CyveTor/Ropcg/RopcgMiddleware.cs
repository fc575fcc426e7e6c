/*
 * Serves the password-grant token endpoint at the configured TokenPath and passes every other
 * request on unchanged. A request must be a form POST with grant_type=password and a non-empty
 * username and password. A failure at any stage answers 400 with an OAuth error code in JSON.
 * TryAuthenticateAsync finds the CyveTor user by lower-cased name and rejects locked users, wrong
 * passwords and users without a stored token. Otherwise it returns the decrypted token as the
 * response body, and every reply carries a Bearer WWW-Authenticate header.
 */
#nullable enable
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

/// <summary>
/// Implementation of the OAuth 2.0 Resource Owner Password Credentials Grant flow.
/// Supports only CyveTor users for authentication.
/// </summary>
public class RopcgMiddleware
{
    private readonly RequestDelegate _next;
    private readonly RopcgOptions _options;

    public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
    {
        _next = next;
        _options = options.Value;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
    {
        // The comparison is ordinal, so '/Token' does not match a TokenPath of '/token'.
        if(!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal))
        {
            await _next.Invoke(context);
            return;
        }

        // The method match is case-sensitive, and the form content type is checked here before
        // Form is read below.
        if(!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
        {
            await WriteResponseAsync(context, 400, new RopcgResponse { Error = RopcgContants.Errors.InvalidRequest }, CancellationToken.None);
            return;
        }

        if((string?)context.Request.Form[RopcgContants.Parameters.GrantType] != RopcgContants.GrantTypes.Password)
        {
            await WriteResponseAsync(context, 400, new RopcgResponse { Error = RopcgContants.Errors.UnsupportedGrantType }, CancellationToken.None);
            return;
        }

        var username = (string?)context.Request.Form["username"];
        var password = (string?)context.Request.Form["password"];

        if(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            await WriteResponseAsync(context, 400, new RopcgResponse { Error = RopcgContants.Errors.InvalidRequest }, CancellationToken.None);
            return;
        }

        var result = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher, CancellationToken.None);

        // An unknown user, a locked user, a wrong password and a missing token all produce the
        // same invalid_grant reply, so the response does not reveal which check failed.
        if(!result.Item1)
        {
            await WriteResponseAsync(context, 400, new RopcgResponse { Error = RopcgContants.Errors.InvalidGrant }, CancellationToken.None);
            return;
        }

        await WriteResponseAsync(context, 200, new RopcgResponse { Token = result.Item2 }, CancellationToken.None);
    }

    private async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken)
    {
        using var profileTask = Profiler.Task("RopcgMiddleware.WriteResponse");
        // This header makes RopcgResponseMiddleware inspect the response, but it acts only on 401,
        // and this middleware sets only 400 or 200.
        context.Response.Headers.Append(HeaderNames.WWWAuthenticate, RopcgContants.TokenTypes.Bearer);
        context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
        context.Response.StatusCode = statusCode;
        await context.Response.WriteAsync(JsonConvert.SerializeObject(response, Formatting.Indented), cancellationToken);
    }

    private async Task<Tuple<bool, string?>> TryAuthenticateAsync(
        string username,
        string password,
        IUserDatabase userDatabase,
        PasswordHasher passwordHasher,
        CancellationToken cancellationToken)
    {
        var unauthenticatedResponse = Tuple.Create<bool, string?>(false, null);

        // Keys are matched in lower case, so 'Alice' and 'alice' find the same user;
        // SingleOrDefault throws if the query returns more than one row.
        var user = (await userDatabase.GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey("CyveTor", username.ToLower()), cancellationToken))
            .SingleOrDefault();

        if(user == null)
        {
            return unauthenticatedResponse;
        }

        if(user.LockSecret != null)
        {
            return unauthenticatedResponse;
        }

        // A password is treated as present here because the user has the "CyveTor" type.
        if(!passwordHasher.VerifyHashedPassword(user.Password!, password))
        {
            return unauthenticatedResponse;
        }

        // Only users who already hold a stored token can sign in here; this endpoint issues none.
        if(string.IsNullOrEmpty(user.Token))
        {
            return unauthenticatedResponse;
        }

        // Stored tokens are encrypted; the client receives the decrypted value, which it later
        // sends as its Bearer token.
        var insecureToken = EncryptionHelper.Decrypt(user.Token);
        return Tuple.Create<bool, string?>(true, insecureToken);
    }
}
