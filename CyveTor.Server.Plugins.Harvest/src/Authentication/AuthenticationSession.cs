/*
 * Carries a connection configuration plus admin-session and test flags.
 */
using CyveTor.Server.Plugins.Harvest.Settings;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

public record AuthenticationSession(Configuration Configuration, bool IsAdminSession, bool IsTest);
