namespace Oblatix.CyveTor.Shared.TimeZones;

/// <summary>A time zone of the machine, by its IANA id ("Europe/Prague").</summary>
public record SystemTimeZone(string IanaId, string DisplayName, TimeSpan BaseUtcOffset);

public static class SystemTimeZones
{
    /// <summary>
    /// The machine's time zones in the order the system lists them (by offset), each with its
    /// IANA id; zones without an IANA id are left out.
    /// </summary>
    public static SystemTimeZone[] Get() =>
        TimeZoneInfo.GetSystemTimeZones()
            .Select(zone => (zone, ianaId: GetIanaId(zone)))
            .Where(z => z.ianaId is not null)
            .Select(z => new SystemTimeZone(z.ianaId!, z.zone.DisplayName, z.zone.BaseUtcOffset))
            .DistinctBy(z => z.IanaId)
            .ToArray();

    /// <summary>The zone with the IANA (or Windows) id, or null when the machine has none.</summary>
    public static TimeZoneInfo? FindById(string id) =>
        TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : null;

    private static string? GetIanaId(TimeZoneInfo zone)
    {
        if (zone.HasIanaId)
        {
            return zone.Id;
        }

        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var ianaId) ? ianaId : null;
    }
}
