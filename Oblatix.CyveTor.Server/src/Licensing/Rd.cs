/*
 * Returns a constant JSON object whose application section holds release-date settings.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Server.Licensing
{
    [Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    internal class Rd
    {
        public string G() => "{\"application\":{\"_releaseDateAllowOverride\":\"forbid\",\"releaseDate\":\"2025-10-01\"}}";
    }
}
