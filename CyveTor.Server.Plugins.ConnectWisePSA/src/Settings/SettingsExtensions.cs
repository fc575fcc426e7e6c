/*
 * Typed get and set helpers over the global app settings for the ConnectWise PSA plugin, each pair
 * sharing one string key that begins with connectWisePsa. Getters read from a snapshot and setters
 * write through an updater. Only the configuration's PrivateKey is changed on the way in and out,
 * passing through the supplied IE on both paths.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public static class SettingsExtensions
{
	public static Configuration? GetConnectWiseConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
	{
		var value = appSettingsSnapshot.Get<Configuration>("connectWisePsa.configuration");

		if (value == null)
			return null;

		// A null PrivateKey stays null; otherwise ie.DOrNull's result replaces it, and the with
		// expression builds a new record rather than editing the one read.
		return value with { PrivateKey = value.PrivateKey == null ? null : ie.DOrNull(value.PrivateKey) };
	}

	public static void SetConnectWiseConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie)
	{
		// Mirrors the getter: a non-null key goes through ie.E before storage, on a copy made by
		// with, so the caller's record keeps its own key.
		updater.Update("connectWisePsa.configuration", value with { PrivateKey = value.PrivateKey == null ? null : ie.E(value.PrivateKey) });
	}

	public static ConnectWiseUserDocument? GetConnectWiseUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		=> appSettingsSnapshot.Get<ConnectWiseUserDocument>("connectWisePsa.user");

	public static void SetConnectWiseUser(this IGlobalAppSettingsUpdater updater, ConnectWiseUserDocument value)
		=> updater.Update("connectWisePsa.user", value);

	public static ConnectWiseSettings? GetConnectWiseSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		=> appSettingsSnapshot.Get<ConnectWiseSettings>("connectWisePsa.settings");

	public static void SetConnectWiseSettings(this IGlobalAppSettingsUpdater updater, ConnectWiseSettings value)
		=> updater.Update("connectWisePsa.settings", value);

	public static DateOnly? GetConnectWiseSyncStartDate(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		=> appSettingsSnapshot.Get<DateOnly?>("connectWisePsa.syncStartDate");

	public static void SetConnectWiseSyncStartDate(this IGlobalAppSettingsUpdater updater, DateOnly? value)
		=> updater.Update("connectWisePsa.syncStartDate", value);

	/// <summary>
	/// Falls back to 2000 when the key is absent or stored as null, so callers always get a number.
	/// </summary>
	public static int GetConnectWiseMaxTicketCount(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		=> appSettingsSnapshot.Get<int?>("connectWisePsa.maxTicketCount") ?? 2000;

	/// <summary>
	/// Passes the shared connectWisePsa prefix rather than any of the full keys used above.
	/// </summary>
	public static void DeleteConnectWise(this IGlobalAppSettingsUpdater updater)
		=> updater.Delete("connectWisePsa");
}
