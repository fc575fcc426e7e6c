/*
 * Exposes one constant bracketed tag string for other code to reuse.
 */
namespace CyveTor.Server.Plugins.Scoro;

public static class CyveTorMarker
{
    public const string Value = "[CyveTor]";
}
