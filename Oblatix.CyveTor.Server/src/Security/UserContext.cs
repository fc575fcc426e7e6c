/*
 * Holds one user's identity, authorization token and settings scopes as a single value.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope[] SettingsScopes);
