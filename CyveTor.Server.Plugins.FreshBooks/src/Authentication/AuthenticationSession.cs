/*
 * Carries one pending authorization session's configuration plus its admin and test flags.
 */
using CyveTor.Server.Plugins.FreshBooks.Settings;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

public record AuthenticationSession(Configuration Configuration, bool IsAdminSession, bool IsTest);
