namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// Represents list item of a country with information.
/// </summary>
/// <param name="Name">Country title.</param>
/// <param name="CountryCode">Country ISO 3166-1 Alpha-2 code.</param>
public record WorkFreeDaysCountry(string Name, string CountryCode)
{
    /// <inheritdoc cref="WorkFreeDaysCountry(string, string)"/>
    public static WorkFreeDaysCountry Create(string name, string countryCode)
    {
        // The code code does not check the country code.
        return new WorkFreeDaysCountry(name, countryCode);
    }
}
