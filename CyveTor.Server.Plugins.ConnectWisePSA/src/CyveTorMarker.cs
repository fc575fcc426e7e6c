/*
 * Holds a fixed text suffix: a space, then the bracketed CyveTor tag.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA;

public static class CyveTorMarker
{
    public const string Value = " [CyveTor]";
}
