using Autofac;
using CyveTor.Tests.Api;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using ServiceStandIns;
using Xunit;

namespace CyveTor.Tests.Settings;

/// <summary>
/// The administrator's settings pages on a whole server: client settings profiles, general
/// settings, favourite links, the deployment file, invoices, work-free
/// days from the public-holiday stand-in and the annual leave of a fresh database.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class AdministrationTests : IClassFixture<ApiServer>
{
    private readonly ApiServer _server;

    public AdministrationTests(ApiServer server) => _server = server;

    [Fact]
    public async Task ClientSettingsProfilesAreSavedListedToggledClonedAndDeletedWithTheirPasswordHidden()
    {
        await _server.UiAsync(HttpMethod.Post, "ui-api/clientsettings", new
        {
            guid = "dev", name = "Developers", enabled = true, users = new[] { ApiServer.AdminName, "nobody@example.com" },
            publishTagTimeline = true, publishInterval = "120", passwordOverride = true, updatePassword = true, password = "s3cret",
            themeOverride = true, themeName = "dark", applicationTrackingOverride = true, applicationTracking = "except", applicationsList = "game.exe\nchat.exe",
        });
        // Saved again without a new password, the stored one is kept.
        await _server.UiAsync(HttpMethod.Post, "ui-api/clientsettings", new
        {
            guid = "dev", name = "Developers", enabled = true, users = new[] { ApiServer.AdminName }, publishTagTimeline = true, publishInterval = "120",
            passwordOverride = true, themeOverride = true, themeName = "dark", applicationTrackingOverride = true, applicationTracking = "except", applicationsList = "game.exe\nchat.exe",
        });

        var dev = await _server.UiAsync(HttpMethod.Get, "ui-api/clientsettings/getById?guid=dev");
        Assert.Equal([ApiServer.AdminName], dev["users"]!.Values<string>());
        Assert.Equal(120, (int)dev["publishInterval"]!);
        Assert.Equal("******", (string?)dev["password"]);
        Assert.Equal("dark", (string?)dev["themeName"]);
        Assert.Equal(["game.exe", "chat.exe"], dev["trackingLists"]!["processBlacklist"]!.Values<string>());

        await _server.UiAsync(HttpMethod.Post, "ui-api/clientsettings/toggleEnabled?guid=dev");
        await _server.UiAsync(HttpMethod.Post, "ui-api/clientsettings/clone?guid=dev&name=Copy");
        var all = (JArray)await _server.UiAsync(HttpMethod.Get, "ui-api/clientsettings");
        Assert.False((bool)all.Single(p => (string?)p["guid"] == "dev")["enabled"]!);
        var copy = all.Single(p => (string?)p["name"] == "Copy");
        Assert.Empty(copy["users"]!);

        await _server.UiAsync(HttpMethod.Post, "ui-api/clientsettings/delete?guid=" + copy["guid"]);
        Assert.DoesNotContain(await _server.UiAsync(HttpMethod.Get, "ui-api/clientsettings"), p => (string?)p["name"] == "Copy");
    }

    [Fact]
    public async Task TheDecimalHourFormatReadsBackAsSaved()
    {
        foreach (var decimalHours in new[] { true, false })
        {
            await _server.UiAsync(HttpMethod.Post, "ui-api/generalSettings?language=en&firstDayOfWeek=1&hourFormat24=true&dateFormat=dd.MM.yyyy" +
                $"&decimalSeparator=,&useDecimalHourFormat={decimalHours}&csvDelimiter=;&exportDateFormat=none");
            Assert.Equal(decimalHours, (bool)(await _server.UiAsync(HttpMethod.Get, "ui-api/generalSettings"))["useDecimalHourFormat"]!);
        }
    }

    [Fact]
    public async Task AFavouriteLinkIsAddedAndRemovedForTheUser()
    {
        foreach (var url in new[] { "/reports/a", "/reports/b" })
            await _server.UiAsync(HttpMethod.Post, "ui-api/requests/AddOrRemoveFavoriteLinkRequest", new { url, add = true, type = 1 });
        await _server.UiAsync(HttpMethod.Post, "ui-api/requests/AddOrRemoveFavoriteLinkRequest", new { url = "/reports/a", add = false, type = 1 });

        var links = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetFavoriteLinksRequest", new { type = 1 });
        Assert.Equal(["/reports/b"], links["favoriteLinks"]!.Values<string>());
    }

    [Fact]
    public async Task TheDeploymentFilesPasswordComesBackHiddenAndIsWrittenToTheFile()
    {
        using (var updater = await _server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetDeploymentContent(new DeploymentFileDto { Server = new ClientSettingsServerDto { Username = @"OFFICE\tracker", Password = "Pa55word!" } });
            await updater.CommitAsync();
        }

        var shown = await _server.UiAsync(HttpMethod.Get, "ui-api/setup");
        Assert.Equal("*********", (string?)shown["server"]!["password"]);
        Assert.Equal("Pa55word!", (string?)(await _server.UiAsync(HttpMethod.Post, "ui-api/setup"))["server"]!["password"]);
    }

    [Fact]
    public async Task AnInvoiceKeepsItsCurrencyAndPrints()
    {
        var invoice = new
        {
            from = "Me Ltd", client = new { id = 1, name = "Acme", address = "Main St 1" }, currency = new { code = "USD", symbol = "$", decimalDigits = 2 },
            invoiceNumber = "2026-1", invoiceDate = "2026-12-01T00:00:00", dueDate = "2026-12-31T00:00:00",
            items = new[] { new { name = "Consulting", quantity = 10, rate = 95.5, taxes = new[] { new { id = "t1", name = "VAT", rate = 20 } } } },
        };
        var id = (int)await _server.UiAsync(HttpMethod.Post, "ui-api/invoices/save", invoice);

        Assert.Equal("USD", (string?)(await _server.UiAsync(HttpMethod.Get, "ui-api/invoices/all")).Single(i => (int)i["id"]! == id)["currency"]!["code"]);
        Assert.Equal("USD", (string?)(await _server.UiAsync(HttpMethod.Get, $"ui-api/invoices?id={id}"))["currency"]!["code"]);
        Assert.Equal("EUR", (string?)(await _server.UiAsync(HttpMethod.Get, "ui-api/invoices/getCurrencies"))[0]!["code"]);
        foreach (var pdf in new[] { await _server.UiAsync(HttpMethod.Post, $"ui-api/invoices/toPdf?id={id}"), await _server.UiAsync(HttpMethod.Post, "ui-api/invoices/toPdfFromValues", invoice) })
            Assert.Equal("%PDF", new string(pdf.Take(4).Select(b => (char)(int)b).ToArray()));
    }

    [Fact]
    public async Task AFreeDaysCountryIsChosenFromThePublicHolidayServiceAndItsHolidaysSaved()
    {
        await using var standIn = StandInProgram.Build(["--urls", "http://127.0.0.1:0"]);
        await standIn.StartAsync();
        _server.AppSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("workFreeDays.url", standIn.Urls.Single() + "/workfreedays")));

        var countries = await _server.UiAsync(HttpMethod.Get, "ui-api/workFreeDays/WorkFreeDaysCountries");
        Assert.Contains(countries["allCountries"]!, c => (string?)c["countryCode"] == "DE");
        var holidays = (await _server.UiAsync(HttpMethod.Get, "ui-api/workFreeDays/fromapi?country=DE&year=2026"))["workFreeDays"]!;
        Assert.Contains(holidays, h => (string?)h["date"] == "2026-10-03");

        await _server.UiAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays", new
        {
            selectedCountry = new { name = "Germany", countryCode = "DE" },
            days = holidays.Select(h => new { date = (string?)h["date"], name = (string?)h["name"] }),
            manualEntryYears = Array.Empty<int>(),
        });
        var saved = await _server.UiAsync(HttpMethod.Get, "ui-api/workFreeDays");
        Assert.Equal("DE", (string?)saved["selectedCountry"]!["countryCode"]);
        Assert.Equal(holidays.Count(), saved["workFreeDays"]!.Count());

        // The automatic load adds the country's holidays of this year and the ten after it.
        Startup.Container.Resolve<WorkFreeDaysAutomaticLoadScheduler>().Schedule(TimeSpan.Zero);
        var lastYear = (DateTime.UtcNow.Year + 10).ToString();
        for (var i = 0; i < 100 && !(await _server.UiAsync(HttpMethod.Get, "ui-api/workFreeDays"))["workFreeDays"]!.Any(d => ((string)d["date"]!).StartsWith(lastYear)); i++)
            await Task.Delay(100);
        Assert.Contains((await _server.UiAsync(HttpMethod.Get, "ui-api/workFreeDays"))["workFreeDays"]!, d => (string?)d["date"] == lastYear + "-12-25");
    }

    [Fact]
    public async Task TheAnnualLeaveTypeOfAFreshDatabaseCarriesTheAllowances()
    {
        // Leave is edited by content editors; the administrator takes that role too.
        await _server.UiAsync(HttpMethod.Post, $"ui-api/roles/edit?roleId={Uri.EscapeDataString("0;;7")}&selectedUsers={Uri.EscapeDataString(ApiServer.AdminName)}");
        await _server.UiAsync(HttpMethod.Post, "ui-api/requests/SaveAnnualLeaveEnabledSettingRequest", new { enabled = true });
        foreach (var (year, days) in new[] { (2025, 18), (2026, 25) })
            await _server.UiAsync(HttpMethod.Post, "ui-api/requests/SaveAnnualLeavesRequest",
                new { year, users = new[] { new { numberOfDays = days, userId = 1, username = ApiServer.AdminName } } });

        var summary = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetAnnualLeaveSummaryRequest", new { year = 2026 });
        Assert.Equal(25m, (decimal)summary["items"]!.Single()["annualLeaveRemaining"]!["totalDaysRemaining"]!);
        var previous = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetRemainingAnnualLeaveForPreviousYearRequest", new { currentYear = 2026, userIds = new[] { 1 } });
        Assert.Equal(18m, (decimal)previous["remainingAnnualLeaves"]!.Single()["remainingDays"]!);
        var legend = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetPersonalLeaveLegendRequest", new { year = 2026 });
        Assert.Equal(25m, (decimal)legend["annualLeaveRemaining"]!["totalDaysRemaining"]!);
    }
}
