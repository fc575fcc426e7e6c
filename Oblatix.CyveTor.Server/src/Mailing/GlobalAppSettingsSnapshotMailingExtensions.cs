/*
 * Reads the "mailing.url" string setting from a global app settings snapshot.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

public static class GlobalAppSettingsSnapshotMailingExtensions {
	public static string? MailingUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.Get<string>("mailing.url");
}
