/*
 * Calls an external work-free-days HTTP service for its country list and for one country's
 * work-free days across a year range. The JSON results become WorkFreeDaysCountry and
 * WorkDayWithName values. Each call takes a fresh client from the factory and rereads the service
 * address from global settings.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

public class WorkFreeDaysHttpClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// The service's address, "workFreeDays.url" (a run points it at a stand-in).
    /// </summary>
    private string Url => _globalAppSettings.GetSnapshotForGlobalScope().Get<string?>("workFreeDays.url") is { Length: > 0 } url
        ? url.TrimEnd('/')
        : "https://workfreedays.example";

    public WorkFreeDaysHttpClient(IHttpClientFactory httpClientFactory, GlobalAppSettings globalAppSettings)
    {
        _httpClientFactory = httpClientFactory;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<WorkFreeDaysCountry[]> GetCountries(CancellationToken cancellationToken)
    {
        using var httpClient = _httpClientFactory.CreateClient();
        // A null JSON body yields an empty array. HTTP errors and malformed JSON surface as
        // exceptions from GetFromJsonAsync.
        var result = await httpClient
            .GetFromJsonAsync<WorkFreeDayCountryModel[]>($"{Url}/countries", cancellationToken);

        return result == null
            ? []
            : result.Select(x => WorkFreeDaysCountry.Create(x.Name, x.CountryCode)).ToArray();
    }

    public async Task<WorkDayWithName[]> GetWorkFreeDaysForYearsRange(int fromYear, int toYear,
        string countryCode, CancellationToken cancellationToken)
    {
        using var httpClient = _httpClientFactory.CreateClient();

        // For example, countryCode "DE" requests {Url}/workfreedays/DE with fromYear and toYear as
        // query parameters.
        var result = await httpClient.GetFromJsonAsync<WorkFreeDayModel[]>(
            $"{Url}/workfreedays/{countryCode}?fromYear={fromYear}&toYear={toYear}", cancellationToken);

        return result == null
            ? []
            : result.Select(x => WorkDayWithName.Create(x.Date, x.Name)).ToArray();
    }

    /// <summary>
    /// Shapes of the service's JSON items, matched by property name.
    /// </summary>
    public record WorkFreeDayModel(DateTime Date, string Name);
    public record WorkFreeDayCountryModel(string Name, string CountryCode);
}
