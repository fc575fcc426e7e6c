/*
 * Holds a username and password pair for a user's settings.
 */
namespace CyveTor.Server.Plugins.Scoro.Settings;

public record UserSettingsForm(string Username, string Password);
