using System.Net;
using System.Text;
using CyveTor.Tests.Api;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Settings;

/// <summary>
/// The administrator's licence page (ui-api/license) on a whole server that starts unlicensed.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class LicensePageTests : IClassFixture<ApiServer>
{
    private const string Json = "application/json";
    private readonly ApiServer _server;

    public LicensePageTests(ApiServer server) => _server = server;

    private static StringContent Body(string json) => new(json, Encoding.UTF8, Json);

    [Fact]
    public async Task AMadeUpKeyIsRefusedTheTrialIsStoredAndAUserWithoutTheSettingsRightSeesNothing()
    {
        var client = _server.Client;
        await ApiServer.ReadAsync(await client.GetAsync("ui-api/license"), HttpStatusCode.NoContent);
        var check = await ApiServer.ReadAsync(await client.GetAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABCDE-FGHIJ-KLMNO"));
        Assert.Equal("Invalid", (string?)check["errorMessage"]);

        var madeUp = await client.PostAsync("ui-api/license", Body("""{"licenseType":"license","licenseName":"Acme","licenseKey":"ABCDE-FGHIJ-KLMNO"}"""));
        Assert.False(madeUp.IsSuccessStatusCode);
        await ApiServer.ReadAsync(await client.GetAsync("ui-api/license"), HttpStatusCode.NoContent);

        await ApiServer.ReadAsync(await client.PostAsync("ui-api/license", Body("""{"licenseType":"trial"}""")));
        var license = await ApiServer.ReadAsync(await client.GetAsync("ui-api/license"));
        Assert.Equal("trial", (string?)license["licenseType"]);
        Assert.Equal(100, (int?)license["quantity"]);

        // The server's own licence reader sees the trial: a second user is not archived (unlicensed she
        // would be), so she can set her password and sign in.
        await ApiServer.ReadAsync(await client.PostAsync("ui-api/generalSettings?serverUrl=" + client.BaseAddress +
            "&language=en&firstDayOfWeek=1&hourFormat24=true&dateFormat=dd.MM.yyyy&decimalSeparator=.&useDecimalHourFormat=false&csvDelimiter=,&exportDateFormat=none", null));
        var (carol, token) = await _server.AddUserAsync("carol@example.com", "Carol", "Carol-Pass-123");
        Assert.Equal((int)ServerUserStatus.Inactive, (int)carol["activeStatus"]!);

        // Without the settings right she gets an empty page and check, and her change is refused.
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "ui-api/license", accept: Json, token: token), HttpStatusCode.NoContent);
        var hers = await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Get, "ui-api/license/check?licenseName=Acme&licenseKey=ABCDE", accept: Json, token: token));
        Assert.Null((string?)hers["errorMessage"]);
        var refused = await _server.SendAsync(HttpMethod.Post, "ui-api/license", new JObject { ["licenseType"] = "license" }.ToString(), Json, token: token);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("trial", (string?)(await ApiServer.ReadAsync(await client.GetAsync("ui-api/license")))["licenseType"]);
    }
}
