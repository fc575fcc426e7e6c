// Stands in for the online public-holiday service that the server's work-free days (WorkFreeDaysHttpClient) call:
// the list of countries and a country's public holidays for a range of years, computed with the PublicHoliday
// package (its countries, their English names from .NET's region data; a holiday on the day it is observed, with
// the country's own name for it; holidays of only part of a country left out). It needs no data section.
// Point the server's workFreeDays.url at http://127.0.0.1:PORT/workfreedays.
using System.Globalization;
using System.Text.Json.Nodes;
using PublicHoliday;

namespace ServiceStandIns;

public sealed class WorkFreeDaysStandIn : IStandIn
{
    public string Prefix => "workfreedays";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        routes.MapGet("/countries", () => Results.Json(Enum.GetValues<PublicHolidayCountryCode>()
            .Select(code => code.ToString().ToUpperInvariant())
            // "PO" is the package's second name for Poland, not a country code.
            .Where(code => code != "PO")
            .Select(code => new { name = new RegionInfo(code).EnglishName, countryCode = code })));

        routes.MapGet("/workfreedays/{countryCode}", (string countryCode, int fromYear, int toYear) =>
        {
            if (!Enum.TryParse<PublicHolidayCountryCode>(countryCode, ignoreCase: true, out var code))
                return Results.NotFound();
            var calendar = PublicHolidayFactory.GetPublicHolidayForCountry(code);
            return Results.Json(Enumerable.Range(fromYear, Math.Max(0, toYear - fromYear + 1))
                .SelectMany(calendar.PublicHolidaysInformation)
                .Where(h => h.IsPublic)
                .OrderBy(h => h.ObservedDate)
                .Select(h => new { date = h.ObservedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), name = h.Name }));
        });
    }
}
