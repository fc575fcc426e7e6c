/*
 * Pairs a time zone id with its display text. SystemDefault builds the entry whose display name is
 * a translated label in parentheses, followed by the system clock's time zone name.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.TimeProviders.Clock;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record TimeZoneViewModel(string? Id, string? DisplayName)
{
    public const string SystemDefaultTimeZoneId = "";

    public static TimeZoneViewModel SystemDefault(Translation translation) => new(
        Id: SystemDefaultTimeZoneId,
        DisplayName: $"({translation.Mapper.GetValueOrDefault("administration.general.system")})" +
                     $" {Clock.System.TimeZone().DisplayName}");
}
