/*
 * Immutable named profile linking settings content to user ids, with an enabled flag and optional
 * diagnostics.
 */
using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.ClientSettings;

public record ClientSettingsProfile(
    string Id,
    string Name,
    IReadOnlyList<int> UserIds,
    string Content,
    bool Enabled,
    string DiagnosticsSettings = null
);
