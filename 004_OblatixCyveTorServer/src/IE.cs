namespace Oblatix.CyveTor.Server;

/// <summary>
/// Two-way string transform: D reverses E; DOrNull is the variant whose name says it may return
/// null.
/// </summary>
public interface IE
{
    string E(string value);
    string D(string value);
    string DOrNull(string value);
}
