using System.Text;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// A desktop client asks POST /api/token for its bearer token with the OAuth2 password grant.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class ApiTokenTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    private async Task<(int Status, JObject Body)> PostAsync(string form, string path = "/api/token")
    {
        var nextCalled = false;
        var middleware = new RopcgMiddleware(_ => { nextCalled = true; return Task.CompletedTask; },
            Options.Create(new RopcgOptions { TokenPath = "/api/token" }));
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        context.Request.Path = path;
        context.Request.ContentType = "application/x-www-form-urlencoded";
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(form));
        context.Response.Body = new MemoryStream();

        await middleware.Invoke(context, _db.Users, _db.Container.Resolve<PasswordHasher>());

        if (nextCalled)
            return (-1, new JObject());
        context.Response.Body.Position = 0;
        return (context.Response.StatusCode, JObject.Parse(await new StreamReader(context.Response.Body).ReadToEndAsync()));
    }

    [Fact]
    public async Task TheRightPasswordGivesTheUsersTokenAndAWrongOneInvalidGrant()
    {
        await _db.AddCyveTorUserAsync("Ann@Example.com", "Secret-Pass1", token: "plain-token");

        var ok = await PostAsync("grant_type=password&username=ANN%40example.com&password=Secret-Pass1");
        Assert.Equal(200, ok.Status);
        Assert.Equal("plain-token", (string?)ok.Body["token"]);

        var wrong = await PostAsync("grant_type=password&username=ann%40example.com&password=nope");
        Assert.Equal((400, "invalid_grant"), (wrong.Status, (string?)wrong.Body["error"]));

        var unknown = await PostAsync("grant_type=password&username=bob%40example.com&password=Secret-Pass1");
        Assert.Equal("invalid_grant", (string?)unknown.Body["error"]);
    }

    [Fact]
    public async Task ALockedUserGetsNoTokenAndOtherGrantsOrPathsAreNotServed()
    {
        var ann = await _db.AddCyveTorUserAsync("ann@example.com", "Secret-Pass1");
        await _db.Users.SaveAsync(ann.Lock(EncryptionHelper.Encrypt("reset-secret")!));

        Assert.Equal("invalid_grant", (string?)(await PostAsync("grant_type=password&username=ann%40example.com&password=Secret-Pass1")).Body["error"]);
        Assert.Equal("unsupported_grant_type", (string?)(await PostAsync("grant_type=client_credentials&username=ann%40example.com&password=x")).Body["error"]);
        Assert.Equal("invalid_request", (string?)(await PostAsync("grant_type=password&username=ann%40example.com")).Body["error"]);
        Assert.Equal(-1, (await PostAsync("grant_type=password", path: "/api/timelines")).Status);
    }
}
