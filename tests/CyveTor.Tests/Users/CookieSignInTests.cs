using System.Security.Claims;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users.Caching;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// The browser sign-in cookie: AccountControllerService issues it with the user's cookie
/// secret, and CookieValidator keeps accepting it only while that secret holds and the account is
/// not locked.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class CookieSignInTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();
    private readonly RecordingAuthenticationService _authentication = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    private async Task<ClaimsPrincipal> SignInAsync(Oblatix.CyveTor.Shared.Users.ServerUser user, bool rememberMe)
    {
        var settings = _db.Container.Resolve<GlobalAppSettings>();
        var httpContext = new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().AddSingleton<IAuthenticationService>(_authentication).BuildServiceProvider()
        };
        var service = new AccountControllerService(settings.GetSnapshot(), new HttpContextAccessor { HttpContext = httpContext }, new PasswordValidator(settings));
        await service.SignInAsync(rememberMe, user.UserKey, user.DisplayName, EncryptionHelper.Decrypt(user.CookieSecret)!);
        Assert.Equal(ServerAuthenticationSchemes.Cookies, _authentication.SignedInScheme);
        Assert.Equal(rememberMe, _authentication.SignedInProperties!.IsPersistent);
        return _authentication.SignedInPrincipal!;
    }

    private async Task<bool> IsAcceptedAsync(ClaimsPrincipal principal)
    {
        var httpContext = new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().AddSingleton<IAuthenticationService>(_authentication).BuildServiceProvider()
        };
        var scheme = new AuthenticationScheme(ServerAuthenticationSchemes.Cookies, null, typeof(CookieAuthenticationHandler));
        var context = new CookieValidatePrincipalContext(httpContext, scheme, new CookieAuthenticationOptions(),
            new AuthenticationTicket(principal, ServerAuthenticationSchemes.Cookies));
        await new CookieValidator(_db.Container.Resolve<UserCache>()).ValidateAsync(context);
        return context.Principal != null;
    }

    [Fact]
    public async Task TheCookieHoldsWhileTheCookieSecretIsTheUsersAndTheAccountIsNotLocked()
    {
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");

        var principal = await SignInAsync(ann, rememberMe: true);
        Assert.Equal("ann@example.com", principal.FindFirst(ClaimTypes.NameIdentifier)!.Value);
        Assert.True(await IsAcceptedAsync(principal));

        // A new password gives a new cookie secret: cookies issued before are signed out.
        ann = await _db.Users.SaveAsync(ann.ResetPasswordHard(ann.Password!, ann.Token!, EncryptionHelper.Encrypt("new-cookie-secret")!));
        Assert.False(await IsAcceptedAsync(principal));
        Assert.Equal(ServerAuthenticationSchemes.Cookies, _authentication.SignedOutScheme);

        var renewed = await SignInAsync(ann, rememberMe: false);
        Assert.True(await IsAcceptedAsync(renewed));

        await _db.Users.SaveAsync(ann.Lock(EncryptionHelper.Encrypt("lock-secret")!));
        Assert.False(await IsAcceptedAsync(renewed));
    }

    private sealed class RecordingAuthenticationService : IAuthenticationService
    {
        public string? SignedInScheme { get; private set; }
        public ClaimsPrincipal? SignedInPrincipal { get; private set; }
        public AuthenticationProperties? SignedInProperties { get; private set; }
        public string? SignedOutScheme { get; private set; }

        public Task SignInAsync(HttpContext context, string? scheme, ClaimsPrincipal principal, AuthenticationProperties? properties)
        {
            (SignedInScheme, SignedInPrincipal, SignedInProperties) = (scheme, principal, properties);
            return Task.CompletedTask;
        }

        public Task SignOutAsync(HttpContext context, string? scheme, AuthenticationProperties? properties)
        {
            SignedOutScheme = scheme;
            return Task.CompletedTask;
        }

        public Task<AuthenticateResult> AuthenticateAsync(HttpContext context, string? scheme) => Task.FromResult(AuthenticateResult.NoResult());
        public Task ChallengeAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => Task.CompletedTask;
        public Task ForbidAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => Task.CompletedTask;
    }
}
