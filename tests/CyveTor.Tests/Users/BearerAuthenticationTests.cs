using System.Security.Claims;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Oblatix.CyveTor.Shared.Users.Caching;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// API calls carry the token as "Authorization: Bearer ..."; the OAuth scheme finds its user
/// through the user cache.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class BearerAuthenticationTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    private async Task<AuthenticateResult> AuthenticateAsync(string? authorization, string? accept = null)
    {
        var options = new OptionsMonitorStub(new RopcgAuthenticationOptions());
        var handler = new RopcgAuthenticationHandler(_db.Container.Resolve<UserCache>(), options, NullLoggerFactory.Instance, UrlEncoder.Default);
        var context = new DefaultHttpContext();
        context.Request.Path = "/api/timelines";
        if (accept != null)
            context.Request.Headers.Accept = accept;
        if (authorization != null)
            context.Request.Headers.Authorization = authorization;
        await handler.InitializeAsync(new AuthenticationScheme(ServerAuthenticationSchemes.OAuth, null, typeof(RopcgAuthenticationHandler)), context);
        return await handler.AuthenticateAsync();
    }

    [Fact]
    public async Task TheUsersTokenSignsTheRequestInAsThatUser()
    {
        await _db.AddCyveTorUserAsync("ann@example.com", token: "plain-token");

        var result = await AuthenticateAsync("Bearer plain-token");

        Assert.True(result.Succeeded);
        Assert.Equal("ann@example.com", result.Principal!.FindFirst(ClaimTypes.NameIdentifier)!.Value);
        Assert.Equal(ServerAuthenticationSchemes.OAuth, result.Ticket!.AuthenticationScheme);
    }

    [Fact]
    public async Task AnUnknownTokenALockedUserOrAMissingHeaderFailAndNonApiRequestsAreLeftToTheCookie()
    {
        var ann = await _db.AddCyveTorUserAsync("ann@example.com", token: "plain-token");

        Assert.False((await AuthenticateAsync("Bearer other-token")).Succeeded);
        Assert.False((await AuthenticateAsync(null)).Succeeded);
        // A browser request (it accepts HTML and has no bearer header) is not an API request.
        Assert.True((await AuthenticateAsync(null, accept: "text/html,*/*")).None);

        await _db.Users.SaveAsync(ann.Lock(EncryptionHelper.Encrypt("lock")!));
        Assert.False((await AuthenticateAsync("Bearer plain-token")).Succeeded);
    }

    private sealed class OptionsMonitorStub(RopcgAuthenticationOptions options) : IOptionsMonitor<RopcgAuthenticationOptions>
    {
        public RopcgAuthenticationOptions CurrentValue => options;
        public RopcgAuthenticationOptions Get(string? name) => options;
        public IDisposable? OnChange(Action<RopcgAuthenticationOptions, string?> listener) => null;
    }
}
