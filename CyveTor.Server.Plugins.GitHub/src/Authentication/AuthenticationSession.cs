/*
 * A pending sign-in: which configuration, and whether it is an admin or test sign-in.
 */
namespace CyveTor.Server.Plugins.GitHub.Authentication;

public record AuthenticationSession(Settings.Configuration Configuration, bool IsAdminSession, bool IsTest = false)
{
}
