using System.Net;
using System.Text;
using CyveTor.Tests.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// The whole server with mailing.url set: its mails are posted as JSON to the HTTP mail relay,
/// here a small listener on the loopback address that keeps what it is sent.
/// </summary>
public sealed class MailRelayServer : MailServer
{
    private WebApplication _relay = null!;

    public List<JObject> Posted { get; } = new();

    public override async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _relay = builder.Build();
        _relay.MapPost("/send", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            var mail = JObject.Parse(await reader.ReadToEndAsync());
            lock (Posted) Posted.Add(mail);
            return Results.Ok();
        });
        await _relay.StartAsync();
        await base.InitializeAsync();
    }

    protected override Dictionary<string, object> MoreSettings => new(base.MoreSettings)
    {
        ["mailing"] = new Dictionary<string, object>
        {
            ["url"] = _relay.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/send",
        },
    };

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await _relay.DisposeAsync();
    }
}

[Collection(ApiServer.Collection)]
public sealed class MailRelayTests : IClassFixture<MailRelayServer>
{
    private readonly MailRelayServer _server;

    public MailRelayTests(MailRelayServer server) => _server = server;

    [Fact]
    public async Task With_a_mailing_url_the_password_reset_mail_goes_to_the_relay_with_its_images()
    {
        var reset = await _server.Client.PostAsync("ui-api/account/resetPassword",
            new StringContent("""{"email":"admin@example.com"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);

        var mail = Assert.Single(_server.Posted);
        Assert.Empty(_server.Smtp.ReceivedEmail);
        Assert.Equal("Reset your CyveTor password", (string?)mail["subject"]);
        Assert.Equal(ApiServer.AdminName, (string?)mail["recipients"]![0]!["to"]![0]!["email"]);
        Assert.Contains(MailServer.ServerUrl + "/authentication/set-password/", (string?)mail["contents"]![0]!["value"]);
        var images = mail["attachments"]!.ToDictionary(a => (string)a["contentId"]!, a => Convert.FromBase64String((string)a["content"]!));
        Assert.Equal(["logoWithName", "facebook", "xSocial", "youtube"], images.Keys);
        Assert.All(images.Values, png => Assert.Equal(0x89, png[0]));
    }
}
