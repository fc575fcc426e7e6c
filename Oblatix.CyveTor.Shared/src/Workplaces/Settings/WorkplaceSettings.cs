namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

/// <summary>
/// The workplace settings as stored under "workplace" and sent to the clients.
/// </summary>
public sealed record WorkplaceSettings(bool Enabled, string? Default, WorkplaceRule[] Rules);
