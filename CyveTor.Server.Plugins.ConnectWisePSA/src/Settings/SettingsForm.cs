/*
 * Form values for the plugin's settings, with an optional array of user mapper results.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public record SettingsForm(string StartingTags, bool ShowCompleted, int? CompletedWithinDays, bool Assigned, bool SyncToConnectWise, MapperResult[]? UserMapper = null);
