namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The kind of licence the server runs under.
/// </summary>
public enum LicenseType
{
    Trial,
    Professional,
}
