namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Display name and e-mail read from a user's source (the directory for Windows users); either may be
/// missing.
/// </summary>
public record UserDetails(string? Name, string? Email);
