using System.Net;
using System.Text;
using CyveTor.Tests.Api;
using MimeKit;
using netDumbster.smtp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Web;
using Xunit;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// The whole server with its mail settings pointed at an SMTP sink on the loopback address: the
/// mails are rendered with the server's own views and carry the images that the build ships.
/// </summary>
public class MailServer : ApiServer
{
    public const string ServerUrl = "http://cyvetor.test:8080";

    public SimpleSmtpServer Smtp { get; } = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

    /// <summary>The Jira plugin, for its sync report mail.</summary>
    protected override string[] ServerPlugins => ["Server.Jira"];

    protected override Dictionary<string, object> MoreSettings => new()
    {
        ["jira"] = new Dictionary<string, object> { ["emailSettings"] = new Dictionary<string, object> { ["emails"] = new[] { "jira@example.com" } } },
        ["general"] = new Dictionary<string, object> { ["timeZone"] = "UTC" },
        ["email"] = new Dictionary<string, object>
        {
            ["hostName"] = "127.0.0.1", ["port"] = Smtp.Configuration.Port, ["fromAddress"] = "server@example.com", ["fromDisplayName"] = "CyveTor Server",
        },
    };

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        InstallMailImages();
        // The server's address for the links in the mails, as the general settings page stores it,
        // and the trial for more than one active user, as the setup wizard stores it in the global
        // client settings.
        await StoreTrialAsync(ServerUrl);
    }

    /// <summary>
    /// The images as the build lays them out beside the server (ClientApp/dist/{server version}/assets),
    /// put where the mails look for them in this test host, whose own version names FileServer's folder.
    /// </summary>
    private static void InstallMailImages()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "ClientApp", "dist", typeof(Startup).Assembly.GetName().Version!.ToString(3), "assets");
        var folders = new[] { Path.Combine(FileServer.ContentFolder, "assets"), Path.GetDirectoryName(Path.GetFullPath(MailAttachmentHelper.GetTemplateImages()[0].FileName))! };
        foreach (var folder in folders.Select(Path.GetFullPath).Distinct().Where(f => f != Path.GetFullPath(shipped)))
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            Directory.CreateDirectory(folder);
            foreach (var image in Directory.GetFiles(shipped, "*.png"))
                File.Copy(image, Path.Combine(folder, Path.GetFileName(image)));
        }
    }

    /// <summary>A UI request of the web app (POST ui-api/requests/{name}); fails with the answer's text unless it is 200.</summary>
    public async Task<JToken> RequestAsync(string name, object body) =>
        await ReadAsync(await Client.PostAsync("ui-api/requests/" + name, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")));

    /// <summary>A form post of the web app's settings pages (the values in the query, as the controllers bind them).</summary>
    public async Task<JToken> PostAsync(string path, Dictionary<string, string?> values, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path + QueryString.Create(values));
        request.Headers.Accept.ParseAdd("application/json");
        return await ReadAsync(await Client.SendAsync(request), expected);
    }

    /// <summary>The mails that reached the sink for one recipient, read as MIME messages.</summary>
    public MimeMessage[] MailsTo(string address) =>
        Smtp.ReceivedEmail.Where(m => m.ToAddresses.Any(a => a.Address == address))
            .Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Data)))).ToArray();

    /// <summary>The one mail for a recipient with the subject, once it arrived (some senders mail in the background).</summary>
    public async Task<MimeMessage> WaitForMailAsync(string address, string subject)
    {
        for (var i = 0; i < 100 && !MailsTo(address).Any(m => m.Subject == subject); i++)
            await Task.Delay(100);
        return Assert.Single(MailsTo(address), m => m.Subject == subject);
    }

    /// <summary>The content ids of the images a mail carries inline.</summary>
    public static string[] ImageIds(MimeMessage mail) =>
        mail.BodyParts.OfType<MimePart>().Where(p => p.ContentType.MimeType == "image/png" && p.ContentId != null).Select(p => p.ContentId).ToArray();

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        Smtp.Dispose();
    }
}
