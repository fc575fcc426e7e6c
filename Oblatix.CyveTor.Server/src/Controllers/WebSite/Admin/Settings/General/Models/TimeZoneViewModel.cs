/*
 * Pairs a time zone id with a display name for the settings view.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models
{
    public record TimeZoneViewModel(string Id, string DisplayName)
    {
        public const string SystemDefaultTimeZoneId = "";

        /// <summary>
        /// Builds the system entry, with SystemDefaultTimeZoneId as its id. Its label is the
        /// translated system word in parentheses, then the system clock's time zone display name.
        /// </summary>
        public static TimeZoneViewModel SystemDefault(Translation translation)
        {
            return new TimeZoneViewModel(SystemDefaultTimeZoneId, 
                $"({translation.Mapper.GetValueOrDefault("administration.general.system")})" +
                $" {Clock.System.TimeZone().DisplayName}");
        }
    }
}
